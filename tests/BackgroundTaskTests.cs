/*
 * Checks the registrar and the background tasks end to end through the Windows classes. Launch
 * sets the app model's flags and waits for the registration update. Run starts one registration by
 * name as the system would, and MoveDevice plays a move that may leave geofences. Because those
 * classes keep static state, the constructor resets it before each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppCore;
using AppCore.Common;
using BackgroundTasks;
using DataTypes;
using Example;
using LocationCrowdsourcing;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation;
using Windows.Devices.Geolocation.Geofencing;
using Windows.Storage;
using Windows.UI.Notifications;
using Xunit;

// The stand-ins' state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class BackgroundTaskTests : IDisposable
    {
        /// <summary>
        /// By the monitor's flat-Earth measure, Home and Away lie about 2,050 m apart, well past
        /// the 500 m radius. A move between them therefore leaves any geofence centred on either.
        /// </summary>
        private static readonly BasicGeoposition Home = new BasicGeoposition { Latitude = 47.6062, Longitude = -122.3321 };

        private static readonly BasicGeoposition Away = new BasicGeoposition { Latitude = 47.6205, Longitude = -122.3493 };

        private readonly List<string> traces = new List<string>();

        private readonly MapsTraceListener listener = new MapsTraceListener();

        private readonly ApplicationDataContainerSettings settings = ApplicationData.Current.LocalSettings.Values;

        public BackgroundTaskTests()
        {
            // Clears stored versions and flags, then access and registrations, then geofences and
            // position. AccessAnswer is set again because a test may leave it Denied.
            this.settings.Clear();
            BackgroundExecutionManager.RemoveAccess();
            BackgroundExecutionManager.AccessAnswer = BackgroundAccessStatus.AlwaysAllowed;
            GeofenceMonitor.Current.Geofences.Clear();
            GeofenceMonitor.Current.PutDevice(Home);
            // A new listener per test, disposed after it, so each test's traces hold only its own
            // events.
            this.listener.Traced += this.traces.Add;
        }

        public void Dispose()
        {
            this.listener.Dispose();
        }

        [Fact]
        public void LaunchRegistersTheFourTasksOnceWhileTheirFlagsAreOnAndRemovesThemAndClearsTheTileOnceTheyAreOff()
        {
            // The second launch with the same flags must add no duplicate, because Registration's
            // Single would throw on a name registered twice.
            Launch(optedIn: true, liveTileOn: true);
            Launch(optedIn: true, liveTileOn: true);

            Assert.All(BackgroundTaskRegistration.AllTasks.Values, task => Assert.Equal("BackgroundTasksWrapper.MapsBackgroundTaskWrapper", task.TaskEntryPoint));
            Assert.InRange(((TimeTrigger)Registration("GeofenceTimer").Trigger).FreshnessTime, 240u, 479u);
            Assert.Equal(60u, ((TimeTrigger)Registration("LocationHistory").Trigger).FreshnessTime);
            Assert.All(new[] { "Geofence", "LiveTileUpdate" }, name => Assert.Equal(LocationTriggerType.Geofence, ((LocationTrigger)Registration(name).Trigger).TriggerType));

            // A tile is shown first, so the Null check proves that the launch with both flags off
            // cleared it.
            LiveTile.SendTileUpdate(new Geopoint(Home));
            Launch(optedIn: false, liveTileOn: false);

            Assert.Empty(BackgroundTaskRegistration.AllTasks);
            Assert.Null(TileUpdater.ContentOnShow);
        }

        [Fact]
        public void AFreshInstallStoresTheAppVersionAndAnotherStoredOneRemovesAccessAndADeniedRequestRegistersNothing()
        {
            Launch(optedIn: true, liveTileOn: false);
            Assert.Equal(Helper.AppVersionString, this.settings["BackgroundTasksRegisteredAppVersion"]);
            // A stored version unlike this assembly's, with access now denied, must leave no
            // registrations and trace only the blocked request. The current version must still be
            // stored afterwards.
            this.settings["BackgroundTasksRegisteredAppVersion"] = "0.0.0.1";
            BackgroundExecutionManager.AccessAnswer = BackgroundAccessStatus.Denied;

            Launch(optedIn: true, liveTileOn: false);

            Assert.Empty(BackgroundTaskRegistration.AllTasks);
            Assert.Equal(new[] { "TraceBackgroundTaskRegistrationBlocked(Background access status: Denied)" }, this.traces);
            Assert.Equal(Helper.AppVersionString, this.settings["BackgroundTasksRegisteredAppVersion"]);
        }

        [Fact]
        public void RunSamplesTheLocationHistoryAndCompletesTheDeferralOrOnACancelAndTakesNoneForAnUnknownName()
        {
            Launch(optedIn: true, liveTileOn: false);

            Assert.True(Run("LocationHistory").Deferral.IsCompleted);
            Assert.Equal(new[] { "TraceBackgroundTaskStart(LocationHistory)", "TraceLocationHistorySample(47.6062, -122.3321, 10)", "TraceBackgroundTaskStop(LocationHistory)" }, this.traces);

            // A second run, cancelled from inside it. The listener raises Traced on the writing
            // thread, so Cancel lands mid-run, and the deferral must be complete when Cancel
            // returns.
            var instance = new BackgroundTaskInstance(Registration("LocationHistory"));
            var completedByCancel = false;
            this.listener.Traced += trace =>
            {
                if (trace.StartsWith("TraceLocationHistorySample"))
                {
                    instance.Cancel(BackgroundTaskCancellationReason.Abort);
                    completedByCancel = instance.Deferral.IsCompleted;
                }
            };
            instance.Run();

            Assert.Contains("TraceBackgroundTaskCancelled(LocationHistory, Abort)", this.traces);
            Assert.True(completedByCancel);

            // Registered directly, with the wrapper's entry point but an unknown name and no
            // trigger. Its run must trace the name and take no deferral.
            new BackgroundTaskBuilder { Name = "Unknown", TaskEntryPoint = "BackgroundTasksWrapper.MapsBackgroundTaskWrapper" }.Register();

            Assert.Null(Run("Unknown").Deferral);
            Assert.Equal("TraceBackgroundTaskNameInvalid(Unknown)", this.traces.Last());
        }

        [Fact]
        public void GeofencesGoAroundAFixInPlaceOfTheOldOnes()
        {
            Launch(optedIn: true, liveTileOn: false);
            // The first timer run lays the crowdsourcing geofence at Home. PutDevice then moves
            // without an exit, and the second run must replace that geofence with one at Away.
            Run("GeofenceTimer");
            GeofenceMonitor.Current.PutDevice(Away);

            Run("GeofenceTimer");
            GeofenceManager.CreateLiveTileGeofence(null);

            Assert.Equal(new[] { "LocationCrowdsourceGeofence", "LiveTileGeofence" }, GeofenceMonitor.Current.Geofences.Select(geofence => geofence.Id));
            Assert.All(GeofenceMonitor.Current.Geofences, geofence => Assert.True(geofence.Geoshape.Center.Equals(Away) && geofence.SingleUse && geofence.MonitoredStates == MonitoredGeofenceStates.Exited));
        }

        [Fact]
        public void GeofenceRunTracesNothingForAnotherGeofenceOrWithTheOptInOff()
        {
            Launch(optedIn: true, liveTileOn: false);
            // Leaving the live tile geofence runs the Geofence task without a location trace. That
            // single-use geofence is then gone, so the second move leaves only the crowdsourcing
            // one, with opt-in off.
            GeofenceManager.CreateLiveTileGeofence(new Geopoint(Home));
            GeofenceMonitor.Current.MoveDevice(Away);

            GeofenceMonitor.Current.PutDevice(Home);
            Run("GeofenceTimer");
            this.settings["IsLocationCrowdsourcingActivated"] = false;
            GeofenceMonitor.Current.MoveDevice(Away);

            Assert.Equal(2, this.traces.Count(trace => trace == "TraceBackgroundTaskStop(Geofence)"));
            Assert.DoesNotContain(this.traces, trace => trace.StartsWith("TraceActiveLocation"));
        }

        [Fact]
        public void FirstRunOfANewDayTracesTheFinishedDaysFixCountAndCountsAgain()
        {
            // The 2 expected for the first overwritten day are the fixes of the two runs before
            // it. The run that traces a finished day starts a new count, so the second day holds
            // only its own fix.
            Launch(optedIn: true, liveTileOn: false);
            Run("LocationHistory");
            Run("GeofenceTimer");
            this.settings["PowerUsageMetricsDay"] = "2026-01-01";
            Run("LocationHistory");
            this.settings["PowerUsageMetricsDay"] = "2026-01-02";
            Run("LocationHistory");

            Assert.Equal(new[] { "TracePowerUsageMetrics(2026-01-01, 2)", "TracePowerUsageMetrics(2026-01-02, 1)" }, this.traces.Where(trace => trace.StartsWith("TracePower")));
        }

        [Fact]
        public void LeavingTheCrowdsourceGeofenceTracesTheLocationAndMovesTheTileThereUntilTheFlagIsOff()
        {
            Launch(optedIn: true, liveTileOn: true);
            // The timer run lays the crowdsourcing geofence at Home, so the move to Away leaves it
            // and runs the geofence-triggered tasks.
            Run("GeofenceTimer");

            GeofenceMonitor.Current.MoveDevice(Away);

            Assert.Contains("TraceActiveLocation(47.6205, -122.3493, 10)", this.traces);
            Assert.Equal("47.62050, -122.34930", TileUpdater.ContentOnShow.InnerText);
            Assert.Equal(Away, GeofenceMonitor.Current.Geofences.Single(geofence => geofence.Id == "LiveTileGeofence").Geoshape.Center);

            this.settings["IsAppLiveTileEnabledActivated"] = false;
            Run("LiveTileUpdate");

            Assert.Null(TileUpdater.ContentOnShow);
        }

        /// <summary>
        /// Throws unless exactly one registration has that name.
        /// </summary>
        private static BackgroundTaskRegistration Registration(string taskName)
        {
            return BackgroundTaskRegistration.AllTasks.Values.Single(task => task.Name == taskName);
        }

        /// <summary>
        /// The instance is returned so a test can read the deferral it took, or null if it took
        /// none.
        /// </summary>
        private static BackgroundTaskInstance Run(string taskName)
        {
            var instance = new BackgroundTaskInstance(Registration(taskName));
            instance.Run();
            return instance;
        }

        private static void Launch(bool optedIn, bool liveTileOn)
        {
            // Each new StandardApp becomes Current, so each launch sees only the flags set here.
            var app = new StandardApp();
            app.Model.IsLocationCrowdsourcingAvailable = true;
            app.Model.Settings.LocationCrowdsourceState = optedIn ? LocationCrowdsourceState.Enabled : LocationCrowdsourceState.NotOptedIn;
            app.Model.Config.FeatureConfig.AppLiveTileEnabled = liveTileOn;
            CompletionSignalingContext.Run(BackgroundTaskRegistrar.UpdateRegistration);
        }
    }
}
