// Stand-in for the phone's background-task infrastructure (Windows.ApplicationModel.Background): the types the
// tasks use, and BackgroundTaskInstance, the host's instance, which hands out a deferral and lets the host wait
// until the task completes it.
using System.Threading;

namespace Windows.ApplicationModel.Background
{
    public interface IBackgroundTask
    {
        void Run(IBackgroundTaskInstance taskInstance);
    }

    public interface IBackgroundTaskInstance
    {
        BackgroundTaskDeferral GetDeferral();
        event BackgroundTaskCanceledEventHandler Canceled;
    }

    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public enum BackgroundTaskCancellationReason
    {
        Abort
    }

    public sealed class BackgroundTaskDeferral
    {
        private readonly ManualResetEventSlim completed;

        internal BackgroundTaskDeferral(ManualResetEventSlim completed)
        {
            this.completed = completed;
        }

        public void Complete()
        {
            completed.Set();
        }
    }

    public sealed class BackgroundTaskInstance : IBackgroundTaskInstance
    {
        private readonly ManualResetEventSlim completed = new ManualResetEventSlim();

        public BackgroundTaskDeferral GetDeferral()
        {
            return new BackgroundTaskDeferral(completed);
        }

        // The host never cancels a task
        public event BackgroundTaskCanceledEventHandler Canceled { add { } remove { } }

        /// <summary>
        /// This hangs if Run returns without taking a deferral; on the phone such a task just ends.
        /// </summary>
        public void WaitForCompletion()
        {
            completed.Wait();
        }
    }
}
