/*
 * Runs one background task instance, chosen by the name it was registered under, doing
 * crowdsourcing or live tile work according to flags the registrar saved in local settings. Run
 * checks the name against the registrar's list, takes a deferral, hooks cancellation, then
 * dispatches on the name and completes the deferral through Done. A static lock lets only one Run
 * body execute at a time in the process, while the deferral field is shared by Run, the cancel
 * handler and Done.
 */
namespace BackgroundTasks
{
    using System;
    using Instrumentation;
    using System.Linq;
    using Windows.ApplicationModel.Background;
    using Windows.Storage;
    using Windows.Devices.Geolocation;
    using Windows.Devices.Geolocation.Geofencing;
    using Windows.ApplicationModel;
    using AppCore;

    /// <summary>
    /// Runs the location crowdsourcing and live tile background tasks.
    /// </summary>
    public sealed class MapsBackgroundTask : IBackgroundTask
    {
        private static readonly object BackgroundTaskRunLock = new object();

        /// <summary>
        /// Set in Run before the cancel handler is hooked; Done completes it to signal the end of
        /// the task.
        /// </summary>
        BackgroundTaskDeferral deferral;

        void IBackgroundTask.Run(IBackgroundTaskInstance taskInstance)
        {
            lock (BackgroundTaskRunLock)
            {
                var taskName = taskInstance.Task.Name;

                // Unknown names return before any deferral is taken.
                if (!BackgroundTaskRegistrar.TaskNames.Contains(taskName))
                {
                    MapsEventSource.Log.TraceBackgroundTaskNameInvalid(taskName);
                    return;
                }

                MapsEventSource.Log.TraceBackgroundTaskStart(taskName);

                this.deferral = taskInstance.GetDeferral();

                // Hooked once the deferral exists, so a cancel always reaches Done with it.
                taskInstance.Canceled += taskInstance_Canceled;

                LocationCrowdsourcing.DevicePowerHelper.CheckForPowerUsageMetricsReset();

                // A missing setting reads as null and is treated as off below.
                bool? isLocationCrowdsourcingActivated = ApplicationData.Current.LocalSettings.Values[BackgroundTaskRegistrar.IsLocationCrowdsourcingActivatedSettingName] as bool?;

                bool? isAppLiveTileEnabled = ApplicationData.Current.LocalSettings.Values[BackgroundTaskRegistrar.IsAppLiveTileEnabledSettingName] as bool?;

                switch (taskName)
                {
                    case BackgroundTaskRegistrar.LocationHistoryTaskName:
                        LocationCrowdsourcing.LocationHistoryTracing.Trace();
                        break;
                    case BackgroundTaskRegistrar.GeofenceTimerTaskName:
                        LocationCrowdsourcing.GeofenceManager.CreateLocationCrowdsourceGeofence();
                        break;
                    case BackgroundTaskRegistrar.GeofenceTaskName:
                        // Acts only when the current reports include the crowdsourcing geofence
                        // and the flag is true; any other geofence report ends the task with no
                        // work.
                        if (GeofenceMonitor.Current.ReadReports().FirstOrDefault(report => report.Geofence.Id == LocationCrowdsourcing.GeofenceManager.LocationCrowdsourceGeofenceId) != null)
                        {
                            if (isLocationCrowdsourcingActivated != null && (bool)isLocationCrowdsourcingActivated)
                            {
                                MapsEventSource.Log.TraceLocationCrowdsourceGeofenceHit();

                                new LocationCrowdsourcing.ActiveLocationTracing().Trace();
                            }
                        }
                        break;
                    case BackgroundTaskRegistrar.LiveTileGeofenceTaskName:
                    if (isAppLiveTileEnabled != null && (bool)isAppLiveTileEnabled)
                    {
                        // Null when no last position is known; the tile is then not updated, but
                        // the geofence is still recreated with the null point.
                        var geoPoint = GeofenceMonitor.Current.LastKnownGeoposition?.Coordinate?.Point;
                        if (geoPoint != null)
                        {
                            LiveTile.SendTileUpdate(geoPoint);
                        }
                        LocationCrowdsourcing.GeofenceManager.CreateLiveTileGeofence(geoPoint);
                    }
                    else
                    {
                        // With the flag off or missing, the tile is cleared, matching the
                        // registrar's clear on a switch from on to off.
                        LiveTile.ClearTile();
                    }    
                    break;

                }

                // Reached after the synchronous work above, so the task ends as soon as the
                // dispatched call returns.
                this.Done(taskName);
            }
        }

        void taskInstance_Canceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            var taskName = sender.Task.Name;

            MapsEventSource.Log.TraceBackgroundTaskCancelled(taskName, reason.ToString());

            this.Done(taskName);
        }

        /// <summary>
        /// Shared by the normal end of Run and by the cancel handler.
        /// </summary>
        void Done(string taskName)
        {
            MapsEventSource.Log.TraceBackgroundTaskStop(taskName);

            this.deferral.Complete();
        }
    }
}
