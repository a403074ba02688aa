using Instrumentation;

namespace LocationCrowdsourcing
{
    /// <summary>
    /// Samples the location history: one fix of the device's position, traced.
    /// </summary>
    public static class LocationHistoryTracing
    {
        public static void Trace()
        {
            var coordinate = DevicePowerHelper.TakeLocationFix().Coordinate;
            MapsEventSource.Log.TraceLocationHistorySample(coordinate.Point.Position.Latitude, coordinate.Point.Position.Longitude, coordinate.Accuracy);
        }
    }
}
