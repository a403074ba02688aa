using Windows.ApplicationModel.Background;
using BackgroundTasks;

namespace BackgroundTasksWrapper
{
    /// <summary>
    /// The entry point that every registration names: hands each run to a new MapsBackgroundTask.
    /// </summary>
    public sealed class MapsBackgroundTaskWrapper : IBackgroundTask
    {
        public void Run(IBackgroundTaskInstance taskInstance)
        {
            ((IBackgroundTask)new MapsBackgroundTask()).Run(taskInstance);
        }
    }
}
