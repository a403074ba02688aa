using Instrumentation;

namespace LocationCrowdsourcing
{
    /// <summary>
    /// Traces the device's position when it has left the crowdsourcing geofence.
    /// </summary>
    public class ActiveLocationTracing
    {
        public void Trace()
        {
            var coordinate = DevicePowerHelper.TakeLocationFix().Coordinate;
            MapsEventSource.Log.TraceActiveLocation(coordinate.Point.Position.Latitude, coordinate.Point.Position.Longitude, coordinate.Accuracy);
        }
    }
}
