/*
 * Keeps the system's background task registrations in step with the app version, the background
 * access status and two feature states. UpdateRegistration hands its work to the thread pool. On a
 * version change it stores the new version and drops the app's background access. It then checks
 * access, asks again if needed, and stops if access stays refused. Under a static lock it writes
 * the two feature flags to local settings, registers each missing task that its flag allows and
 * unregisters the tasks whose flag is off, tracing most failures rather than throwing them.
 */
using System;
using System.Linq;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using System.Threading.Tasks;
using Instrumentation;
using AppCore;
using AppCore.Common;

namespace BackgroundTasks
{
    public static class BackgroundTaskRegistrar
    {
        private const string BackgroundTaskRegisteredAppVersionSettingName = "BackgroundTasksRegisteredAppVersion";
        /// <summary>
        /// Every task registered here uses this one entry point, so the code that runs a task has
        /// to tell the four tasks apart by their Name.
        /// </summary>
        private const string BackgroundTaskEntryPoint = "BackgroundTasksWrapper.MapsBackgroundTaskWrapper";

        /// <summary>
        /// Written on each registration pass and read by the background task at run time, so the
        /// task can check the flag without the app model.
        /// </summary>
        internal const string IsLocationCrowdsourcingActivatedSettingName = "IsLocationCrowdsourcingActivated";

        internal const string IsAppLiveTileEnabledSettingName = "IsAppLiveTileEnabledActivated";

        internal const string GeofenceTimerTaskName = "GeofenceTimer";

        internal const string GeofenceTaskName = "Geofence";

        internal const string LiveTileGeofenceTaskName = "LiveTileUpdate";

        internal const string LocationHistoryTaskName = "LocationHistory";

        /// <summary>
        /// The names the background task accepts; a run whose task name is not in this array is
        /// traced and ignored.
        /// </summary>
        internal static readonly string[] TaskNames = { GeofenceTimerTaskName, GeofenceTaskName, LiveTileGeofenceTaskName, LocationHistoryTaskName };

        /// <summary>
        /// Serializes the settings writes and the register and unregister passes of overlapping
        /// UpdateRegistration calls, each of which runs on its own thread-pool task.
        /// </summary>
        private static readonly object BackgroundTaskRegistrationLock = new object();

        /// <summary>
        /// Created on first use and then shared, so every interval pick draws from the same
        /// generator.
        /// </summary>
        private static readonly Lazy<Random> Random = new Lazy<Random>(
            () => { return new Random(); });


        /// <summary>
        /// Being async void, the caller cannot await completion or observe errors, so failures
        /// below are logged instead of thrown.
        /// </summary>
        public static async void UpdateRegistration()
        {
            // The await on RequestAccessAsync sits before the lock, because an await cannot appear
            // inside a lock block.
            await Task.Run(async () =>
            {
                try
                {
                    var currentAppVersion = Helper.AppVersionString;
                    // Null when no version has been stored yet, or when the stored value is not a
                    // string.
                    string registeredAppVersion = ApplicationData.Current.LocalSettings.Values[BackgroundTaskRegisteredAppVersionSettingName] as string;

                    // A missing stored version counts as a change, so a fresh install stores it too.
                    if (currentAppVersion != registeredAppVersion)
                    {
                        // The app is being updated. Remove the previously created tasks with existing entry points.
                        ApplicationData.Current.LocalSettings.Values[BackgroundTaskRegisteredAppVersionSettingName] = currentAppVersion;

                        try
                        {
                            // Removing access drops this app's background task registrations, so
                            // the registration step below registers them again with the current
                            // entry point.
                            BackgroundExecutionManager.RemoveAccess();
                        }
                        catch (Exception exception)
                        {
                            MapsEventSource.Log.TraceBackgroundTaskRegistrationException($"Exception removing previous background tasks: {exception.Message}");
                        }
                    }

                    var backgroundAccessStatus = BackgroundExecutionManager.GetAccessStatus();
                    // Only Denied and Unspecified lead to a new request; DeniedByUser or
                    // DeniedBySystemPolicy skip the request and stop the pass at the check below.
                    if (backgroundAccessStatus == BackgroundAccessStatus.Denied || backgroundAccessStatus == BackgroundAccessStatus.Unspecified)
                    {
                        // Access is undetermined or denied.  Ask again.
                        backgroundAccessStatus = await BackgroundExecutionManager.RequestAccessAsync();
                    }

                    // For example, a status of DeniedByUser is traced as blocked and ends the
                    // pass; any other status goes on to registration.
                    if (backgroundAccessStatus == BackgroundAccessStatus.Unspecified || backgroundAccessStatus == BackgroundAccessStatus.Denied || backgroundAccessStatus == BackgroundAccessStatus.DeniedByUser || backgroundAccessStatus == BackgroundAccessStatus.DeniedBySystemPolicy)
                    {
                        MapsEventSource.Log.TraceBackgroundTaskRegistrationBlocked($"Background access status: {backgroundAccessStatus}");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    MapsEventSource.Log.TraceBackgroundTaskRegistrationException($"Exception getting background task access: {exception.Message}");
                    return;
                }

                lock (BackgroundTaskRegistrationLock)
                {
                    // Holds the name of the task being worked on, so the catch below can report
                    // which registration failed; it stays empty if the task list itself cannot be
                    // read.
                    string taskName = string.Empty;

                    // Crowdsourcing counts as on only when the model offers it and the user
                    // setting is Enabled; the result gates three of the four tasks.
                    var isActivated = StandardApp.Current.Model.IsLocationCrowdsourcingAvailable && StandardApp.Current.Model.Settings.LocationCrowdsourceState == DataTypes.LocationCrowdsourceState.Enabled;
                    ApplicationData.Current.LocalSettings.Values[IsLocationCrowdsourcingActivatedSettingName] = isActivated;

                    var featureEnabled = StandardApp.Current.Model.Config.FeatureConfig.AppLiveTileEnabled;
                    // Read before being overwritten so that a change from on to off can be seen; a
                    // missing or non-bool value gives null, and then no tile is cleared.
                    var wasFeatureEnabled = ApplicationData.Current.LocalSettings.Values[IsAppLiveTileEnabledSettingName] as bool?;
                    ApplicationData.Current.LocalSettings.Values[IsAppLiveTileEnabledSettingName] = featureEnabled;
                    if (wasFeatureEnabled.HasValue && wasFeatureEnabled.Value == true && featureEnabled == false)
                    {
                        LiveTile.ClearTile();
                    }
                    

                    try
                    {
                        // Names are taken once, before any registering; since each name is checked
                        // only once per pass, this snapshot is enough to avoid registering a task
                        // twice.
                        var registeredBackgroundTaskNames = BackgroundTaskRegistration.AllTasks.Select(backgroundTask => backgroundTask.Value.Name).ToList();

                        if (isActivated)
                        {
                            taskName = GeofenceTimerTaskName;
                            if (!registeredBackgroundTaskNames.Contains(GeofenceTimerTaskName))
                            {
                                // Schedule Geofence timer task to recreate geofences periodically.
                                var geofenceTimerInterval = (uint)Random.Value.Next(240, 480); // set interval between 4 - 8 hours
                                var geofenceTimerTask = new BackgroundTaskBuilder();
                                geofenceTimerTask.Name = GeofenceTimerTaskName;
                                geofenceTimerTask.TaskEntryPoint = BackgroundTaskEntryPoint;
                                geofenceTimerTask.SetTrigger(new TimeTrigger(geofenceTimerInterval, false));
                                geofenceTimerTask.Register();
                            }

                            taskName = GeofenceTaskName;
                            if (!registeredBackgroundTaskNames.Contains(GeofenceTaskName))
                            {
                                // Geofence Task
                                var geofenceTask = new BackgroundTaskBuilder();
                                geofenceTask.Name = GeofenceTaskName;
                                geofenceTask.TaskEntryPoint = BackgroundTaskEntryPoint;
                                geofenceTask.SetTrigger(new LocationTrigger(LocationTriggerType.Geofence));
                                geofenceTask.Register();
                            }

                            taskName = LocationHistoryTaskName;
                            if (!registeredBackgroundTaskNames.Contains(LocationHistoryTaskName))
                            {
                                // History Task
                                var historyTask = new BackgroundTaskBuilder();
                                historyTask.Name = LocationHistoryTaskName;
                                historyTask.TaskEntryPoint = BackgroundTaskEntryPoint;
                                // Recurs every 60 minutes.
                                historyTask.SetTrigger(new TimeTrigger(60, false));
                                historyTask.Register();
                            }
                        }

                        if (featureEnabled)
                        {
                            taskName = LiveTileGeofenceTaskName;
                            if (!registeredBackgroundTaskNames.Contains(LiveTileGeofenceTaskName))
                            {
                                // LiveTile geofence Task
                                var geofenceTask = new BackgroundTaskBuilder();
                                geofenceTask.Name = LiveTileGeofenceTaskName;
                                geofenceTask.TaskEntryPoint = BackgroundTaskEntryPoint;
                                // Uses the same geofence trigger type as the Geofence task; the
                                // run code separates the two by task name.
                                geofenceTask.SetTrigger(new LocationTrigger(LocationTriggerType.Geofence));
                                geofenceTask.Register();
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        MapsEventSource.Log.TraceBackgroundTaskRegistrationException($"Exception registering background task {taskName}: {exception.Message}");
                    }

                    try
                    {
                        // Runs even when registration above threw, so turning a feature off still
                        // removes its tasks.
                        if (!isActivated)
                        {
                            var unregisterTasks = BackgroundTaskRegistration.AllTasks.Where(task => task.Value.Name == LocationHistoryTaskName || task.Value.Name == GeofenceTaskName || task.Value.Name == GeofenceTimerTaskName);
                            foreach (var unregisterTask in unregisterTasks)
                            {
                                // Passing true also cancels a running instance of the task.
                                unregisterTask.Value.Unregister(true);
                            }
                        }
                        if (!featureEnabled)
                        {
                            // Only the live tile task depends on the live tile flag.
                            var unregisterTasks = BackgroundTaskRegistration.AllTasks.Where(task => task.Value.Name == LiveTileGeofenceTaskName);
                            foreach (var unregisterTask in unregisterTasks)
                            {
                                unregisterTask.Value.Unregister(true);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        MapsEventSource.Log.TraceBackgroundTaskRegistrationException($"Exception un-registering background tasks: {exception.Message}");
                    }
                }
            });
        }
    }
}
