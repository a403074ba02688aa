/*
 * NotOptedIn is first, so it is the value of an unset field.
 */
namespace DataTypes
{
    public enum LocationCrowdsourceState
    {
        NotOptedIn,
        Enabled
    }
}
