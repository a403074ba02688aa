// Stand-in for Windows' location device and geofence monitor, hosts that can't be had on Linux, with
// the system's side (PutDevice, MoveDevice) for the example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;

namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude;

        public double Longitude;
    }

    public sealed class Geopoint
    {
        public Geopoint(BasicGeoposition position)
        {
            this.Position = position;
        }

        public BasicGeoposition Position { get; }
    }

    public sealed class Geocircle
    {
        public Geocircle(BasicGeoposition position, double radius)
        {
            this.Center = position;
            this.Radius = radius;
        }

        public BasicGeoposition Center { get; }

        public double Radius { get; }
    }

    public sealed class Geocoordinate
    {
        public Geopoint Point { get; internal set; }

        public double Accuracy { get; internal set; }
    }

    public sealed class Geoposition
    {
        public Geocoordinate Coordinate { get; internal set; }
    }

    public sealed class Geolocator
    {
        internal static BasicGeoposition DevicePosition { get; set; }

        /// <summary>
        /// Returns a Task, where Windows returns an IAsyncOperation. The position is the one last
        /// set by PutDevice or MoveDevice, with no device access or permission check.
        /// </summary>
        public Task<Geoposition> GetGeopositionAsync()
        {
            return Task.FromResult(Fix());
        }

        // The stand-in device's fixes are within 10 metres.
        internal static Geoposition Fix()
        {
            return new Geoposition { Coordinate = new Geocoordinate { Point = new Geopoint(DevicePosition), Accuracy = 10 } };
        }
    }
}

namespace Windows.Devices.Geolocation.Geofencing
{
    [Flags]
    public enum MonitoredGeofenceStates
    {
        /// <summary>
        /// Only Exited is defined here; Windows' enum also has None, Entered and Removed.
        /// </summary>
        Exited = 2
    }

    public sealed class Geofence
    {
        public Geofence(string id, Geocircle geoshape, MonitoredGeofenceStates monitoredStates, bool singleUse)
        {
            this.Id = id;
            this.Geoshape = geoshape;
            this.MonitoredStates = monitoredStates;
            this.SingleUse = singleUse;
        }

        public string Id { get; }

        public Geocircle Geoshape { get; }

        public MonitoredGeofenceStates MonitoredStates { get; }

        public bool SingleUse { get; }
    }

    public sealed class GeofenceStateChangeReport
    {
        public Geofence Geofence { get; internal set; }
    }

    public sealed class GeofenceMonitor
    {
        private readonly List<GeofenceStateChangeReport> reports = new List<GeofenceStateChangeReport>();

        public static GeofenceMonitor Current { get; } = new GeofenceMonitor();

        public IList<Geofence> Geofences { get; } = new List<Geofence>();

        public Geoposition LastKnownGeoposition { get; private set; }

        public IReadOnlyList<GeofenceStateChangeReport> ReadReports()
        {
            var read = this.reports.ToList();
            this.reports.Clear();
            return read;
        }

        public void PutDevice(BasicGeoposition position)
        {
            Geolocator.DevicePosition = position;
        }

        // Reports each geofence left, drops it if single use, and runs the geofence-triggered tasks.
        public void MoveDevice(BasicGeoposition position)
        {
            var from = Geolocator.DevicePosition;
            Geolocator.DevicePosition = position;
            this.LastKnownGeoposition = Geolocator.Fix();
            var left = this.Geofences.Where(geofence => geofence.MonitoredStates.HasFlag(MonitoredGeofenceStates.Exited)
                && Meters(from, geofence.Geoshape.Center) <= geofence.Geoshape.Radius && Meters(position, geofence.Geoshape.Center) > geofence.Geoshape.Radius).ToList();
            foreach (var geofence in left)
            {
                this.reports.Add(new GeofenceStateChangeReport { Geofence = geofence });
                if (geofence.SingleUse)
                {
                    this.Geofences.Remove(geofence);
                }
            }

            if (left.Count > 0)
            {
                foreach (var task in BackgroundTaskRegistration.AllTasks.Values.Where(task => (task.Trigger as LocationTrigger)?.TriggerType == LocationTriggerType.Geofence))
                {
                    new BackgroundTaskInstance(task).Run();
                }
            }
        }

        // Close enough for a geofence: the Earth taken as flat around the two points.
        private static double Meters(BasicGeoposition from, BasicGeoposition to)
        {
            var east = (to.Longitude - from.Longitude) * Math.Cos((from.Latitude + to.Latitude) * Math.PI / 360);
            var north = to.Latitude - from.Latitude;
            return Math.Sqrt(east * east + north * north) * Math.PI / 180 * 6371000;
        }
    }
}
