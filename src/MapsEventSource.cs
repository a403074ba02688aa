/*
 * Writes every event that the program traces. Each method passes its arguments, in declared order,
 * to WriteEvent under the same id as its Event attribute, and a listener sees the method's name
 * with those values.
 */
using System.Diagnostics.Tracing;

namespace Instrumentation
{
    public sealed class MapsEventSource : EventSource
    {
        /// <summary>
        /// A single shared instance, because two EventSources with one name conflict.
        /// </summary>
        public static readonly MapsEventSource Log = new MapsEventSource();

        [Event(1)]
        public void TraceBackgroundTaskRegistrationException(string message)
        {
            // The id passed to WriteEvent must equal the attribute's and the arguments must follow
            // the parameters, or the event is not written as declared. Ids 1 to 10 are each used
            // once.
            this.WriteEvent(1, message);
        }

        [Event(2)]
        public void TraceBackgroundTaskRegistrationBlocked(string message)
        {
            this.WriteEvent(2, message);
        }

        [Event(3)]
        public void TraceBackgroundTaskNameInvalid(string taskName)
        {
            this.WriteEvent(3, taskName);
        }

        [Event(4)]
        public void TraceBackgroundTaskStart(string taskName)
        {
            this.WriteEvent(4, taskName);
        }

        [Event(5)]
        public void TraceBackgroundTaskStop(string taskName)
        {
            this.WriteEvent(5, taskName);
        }

        [Event(6)]
        public void TraceBackgroundTaskCancelled(string taskName, string reason)
        {
            this.WriteEvent(6, taskName, reason);
        }

        [Event(7)]
        public void TraceLocationCrowdsourceGeofenceHit()
        {
            // No payload, so a listener prints TraceLocationCrowdsourceGeofenceHit().
            this.WriteEvent(7);
        }

        [Event(8)]
        public void TraceLocationHistorySample(double latitude, double longitude, double accuracy)
        {
            this.WriteEvent(8, latitude, longitude, accuracy);
        }

        [Event(9)]
        public void TraceActiveLocation(double latitude, double longitude, double accuracy)
        {
            this.WriteEvent(9, latitude, longitude, accuracy);
        }

        [Event(10)]
        public void TracePowerUsageMetrics(string day, int locationFixCount)
        {
            this.WriteEvent(10, day, locationFixCount);
        }
    }
}
