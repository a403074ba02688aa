/*
 * Lays the app's two geofences, each a single-use 500 m circle watched only for exit. The
 * crowdsourcing one goes around a fresh, counted location fix; the live tile one goes around the
 * given point, or around a fresh fix when that is null.
 */
using System.Linq;
using Windows.Devices.Geolocation;
using Windows.Devices.Geolocation.Geofencing;

namespace LocationCrowdsourcing
{
    public static class GeofenceManager
    {
        internal const string LocationCrowdsourceGeofenceId = "LocationCrowdsourceGeofence";

        private const string LiveTileGeofenceId = "LiveTileGeofence";

        private const double GeofenceRadiusInMeters = 500;

        public static void CreateLocationCrowdsourceGeofence()
        {
            CreateGeofence(LocationCrowdsourceGeofenceId, DevicePowerHelper.TakeLocationFix().Coordinate.Point);
        }

        public static void CreateLiveTileGeofence(Geopoint point)
        {
            CreateGeofence(LiveTileGeofenceId, point ?? DevicePowerHelper.TakeLocationFix().Coordinate.Point);
        }

        /// <summary>
        /// Puts the geofence around the point, in place of the one before.
        /// </summary>
        private static void CreateGeofence(string id, Geopoint point)
        {
            var geofences = GeofenceMonitor.Current.Geofences;
            // When no geofence has the id, Remove gets null and changes nothing. A replaced
            // geofence moves to the end of the list.
            geofences.Remove(geofences.FirstOrDefault(geofence => geofence.Id == id));
            geofences.Add(new Geofence(id, new Geocircle(point.Position, GeofenceRadiusInMeters), MonitoredGeofenceStates.Exited, true));
        }
    }
}
