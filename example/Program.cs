/*
 * Runs a launch and a move in one process. It turns the app model's three flags on, puts the
 * device at the first argument and waits for the registration update. It then lists the
 * registrations, runs each time-triggered one and moves the device to the second argument.
 * MapsTraceListener prints each MapsEventSource event as it is written.
 */
using System;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Threading;
using AppCore;
using BackgroundTasks;
using DataTypes;
using Instrumentation;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation;
using Windows.Devices.Geolocation.Geofencing;
using Windows.UI.Notifications;

namespace Example
{
    /// <summary>
    /// The app's part and the system's, printing what the tasks traced and what the tile shows.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Made before anything is traced, because events written before it enables
            // MapsEventSource reach no listener.
            var listener = new MapsTraceListener();
            listener.Traced += trace => Console.WriteLine($"  traced {trace}");
            var app = new StandardApp();
            app.Model.IsLocationCrowdsourcingAvailable = true;
            app.Model.Settings.LocationCrowdsourceState = LocationCrowdsourceState.Enabled;
            app.Model.Config.FeatureConfig.AppLiveTileEnabled = true;
            GeofenceMonitor.Current.PutDevice(Position(args[0]));

            Console.WriteLine($"The app launches at {args[0]} and updates the registration.");
            CompletionSignalingContext.Run(BackgroundTaskRegistrar.UpdateRegistration);
            foreach (var task in BackgroundTaskRegistration.AllTasks.Values)
            {
                Console.WriteLine($"  registered {task.Name}, {task.Trigger.GetType().Name}, entry point {task.TaskEntryPoint}");
            }

            Console.WriteLine("The timers fire.");
            // Only time triggers run here. Geofence-triggered registrations run later, from
            // MoveDevice, and only if the move leaves a geofence laid before it.
            foreach (var task in BackgroundTaskRegistration.AllTasks.Values.Where(task => task.Trigger is TimeTrigger))
            {
                new BackgroundTaskInstance(task).Run();
            }

            Console.WriteLine($"The device moves to {args[1]}.");
            GeofenceMonitor.Current.MoveDevice(Position(args[1]));
            Console.WriteLine($"The tile shows: {TileUpdater.ContentOnShow?.OuterXml ?? "nothing"}");
        }

        /// <summary>
        /// Parses "47.6062,-122.3321" into Latitude 47.6062 and Longitude -122.3321, with the
        /// invariant culture reading the dot as a decimal point in any locale. Fewer than two parts
        /// throw, and parts after the second are ignored.
        /// </summary>
        private static BasicGeoposition Position(string latitudeCommaLongitude)
        {
            var degrees = latitudeCommaLongitude.Split(',').Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            return new BasicGeoposition { Latitude = degrees[0], Longitude = degrees[1] };
        }
    }

    /// <summary>
    /// Hands on each event of MapsEventSource as a line.
    /// </summary>
    public sealed class MapsTraceListener : EventListener
    {
        public event Action<string> Traced;

        /// <summary>
        /// Called for each event source already alive and for each one made later. Only
        /// MapsEventSource is enabled, at Verbose, so none of its events is filtered out.
        /// </summary>
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource is MapsEventSource)
            {
                this.EnableEvents(eventSource, EventLevel.Verbose);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // Invariant formatting gives lines such as TraceLocationHistorySample(47.6062,
            // -122.3321, 10) whatever the locale.
            var arguments = eventData.Payload.Select(argument => Convert.ToString(argument, CultureInfo.InvariantCulture));
            this.Traced?.Invoke($"{eventData.EventName}({string.Join(", ", arguments)})");
        }
    }

    /// <summary>
    /// Lets the caller wait for an async void call such as UpdateRegistration: the call tells the
    /// SynchronizationContext it started on when it has finished.
    /// </summary>
    public sealed class CompletionSignalingContext : SynchronizationContext
    {
        private readonly ManualResetEventSlim completed = new ManualResetEventSlim();

        public override void OperationCompleted()
        {
            this.completed.Set();
        }

        public static void Run(Action asyncVoidCall)
        {
            var context = new CompletionSignalingContext();
            // The context must be current when the call starts, since that is when an async void
            // method picks it up. It is cleared once the call returns at its first await. Wait
            // then blocks, with no timeout, until OperationCompleted. If the call finished without
            // awaiting, the event is already set.
            SetSynchronizationContext(context);
            asyncVoidCall();
            SetSynchronizationContext(null);
            context.completed.Wait();
        }
    }
}
