/*
 * Gives the version of the assembly that holds Helper, such as 1.0.0.0.
 */
namespace AppCore.Common
{
    public static class Helper
    {
        public static string AppVersionString
        {
            get { return typeof(Helper).Assembly.GetName().Version.ToString(); }
        }
    }
}
