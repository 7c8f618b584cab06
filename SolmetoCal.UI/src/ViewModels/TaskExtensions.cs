using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SolmetoCal.UI.ViewModels
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task and rethrows its exception. On a dispatcher thread the dispatcher
        /// keeps processing while waiting, so continuations the task posts back to that thread
        /// can still run instead of deadlocking.
        /// </summary>
        public static void Await(this Task task)
        {
            if (!task.IsCompleted && Dispatcher.FromThread(Thread.CurrentThread) != null)
            {
                var frame = new DispatcherFrame();
                task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
            task.GetAwaiter().GetResult();
        }
    }
}
