// Stand-in for Windows' background tasks, a host that can't be had on Linux, with the system's side
// (AccessAnswer, BackgroundTaskInstance) for the example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.ApplicationModel.Background
{
    public interface IBackgroundTask
    {
        void Run(IBackgroundTaskInstance taskInstance);
    }

    public interface IBackgroundTaskInstance
    {
        BackgroundTaskRegistration Task { get; }

        event BackgroundTaskCanceledEventHandler Canceled;

        BackgroundTaskDeferral GetDeferral();
    }

    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public enum BackgroundTaskCancellationReason
    {
        Abort
    }

    public sealed class BackgroundTaskDeferral
    {
        public bool IsCompleted { get; private set; }

        public void Complete()
        {
            this.IsCompleted = true;
        }
    }

    public interface IBackgroundTrigger
    {
    }

    public sealed class TimeTrigger : IBackgroundTrigger
    {
        /// <summary>
        /// oneShot is ignored in this stub, whereas Windows' TimeTrigger keeps it as OneShot.
        /// </summary>
        public TimeTrigger(uint freshnessTime, bool oneShot)
        {
            this.FreshnessTime = freshnessTime;
        }

        public uint FreshnessTime { get; }
    }

    public enum LocationTriggerType
    {
        Geofence
    }

    public sealed class LocationTrigger : IBackgroundTrigger
    {
        public LocationTrigger(LocationTriggerType triggerType)
        {
            this.TriggerType = triggerType;
        }

        public LocationTriggerType TriggerType { get; }
    }

    public sealed class BackgroundTaskRegistration
    {
        internal static readonly Dictionary<Guid, BackgroundTaskRegistration> Registrations = new Dictionary<Guid, BackgroundTaskRegistration>();

        // A copy, so that a caller may unregister while it walks it.
        public static IReadOnlyDictionary<Guid, BackgroundTaskRegistration> AllTasks
        {
            get { return new Dictionary<Guid, BackgroundTaskRegistration>(Registrations); }
        }

        public string Name { get; internal set; }

        public string TaskEntryPoint { get; internal set; }

        public IBackgroundTrigger Trigger { get; internal set; }

        /// <summary>
        /// cancelTask is ignored here; on Windows, true also cancels running instances of the task.
        /// </summary>
        public void Unregister(bool cancelTask)
        {
            Registrations.Remove(Registrations.First(registration => registration.Value == this).Key);
        }
    }

    public sealed class BackgroundTaskBuilder
    {
        private IBackgroundTrigger trigger;

        public string Name { get; set; }

        public string TaskEntryPoint { get; set; }

        public void SetTrigger(IBackgroundTrigger trigger)
        {
            this.trigger = trigger;
        }

        public BackgroundTaskRegistration Register()
        {
            var registration = new BackgroundTaskRegistration { Name = this.Name, TaskEntryPoint = this.TaskEntryPoint, Trigger = this.trigger };
            // Windows gives each registration a TaskId; this stub keeps the Guid only as the
            // dictionary key, and the registration has no TaskId.
            BackgroundTaskRegistration.Registrations.Add(Guid.NewGuid(), registration);
            return registration;
        }
    }

    public enum BackgroundAccessStatus
    {
        Unspecified,
        AlwaysAllowed,
        Denied,
        DeniedBySystemPolicy,
        DeniedByUser
    }

    public static class BackgroundExecutionManager
    {
        private static BackgroundAccessStatus accessStatus;

        // The system's side: the answer when the app asks for access.
        public static BackgroundAccessStatus AccessAnswer { get; set; } = BackgroundAccessStatus.AlwaysAllowed;

        public static BackgroundAccessStatus GetAccessStatus()
        {
            return accessStatus;
        }

        /// <summary>
        /// Returns a Task here, where Windows returns an IAsyncOperation.
        /// </summary>
        public static Task<BackgroundAccessStatus> RequestAccessAsync()
        {
            accessStatus = AccessAnswer;
            return Task.FromResult(accessStatus);
        }

        public static void RemoveAccess()
        {
            accessStatus = BackgroundAccessStatus.Unspecified;
            BackgroundTaskRegistration.Registrations.Clear();
        }
    }

    // The system's side: a run of a registration, as Windows starts it when its trigger fires.
    public sealed class BackgroundTaskInstance : IBackgroundTaskInstance
    {
        public BackgroundTaskInstance(BackgroundTaskRegistration task)
        {
            this.Task = task;
        }

        public event BackgroundTaskCanceledEventHandler Canceled;

        public BackgroundTaskRegistration Task { get; }

        public BackgroundTaskDeferral Deferral { get; private set; }

        public BackgroundTaskDeferral GetDeferral()
        {
            return this.Deferral = new BackgroundTaskDeferral();
        }

        // Creates the class that the entry point names, found in the loaded assemblies, and runs it.
        public void Run()
        {
            var taskType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(this.Task.TaskEntryPoint)).First(type => type != null);
            ((IBackgroundTask)Activator.CreateInstance(taskType)).Run(this);
        }

        public void Cancel(BackgroundTaskCancellationReason reason)
        {
            this.Canceled?.Invoke(this, reason);
        }
    }
}
