using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.PolicyManagerUI.Utils
{
    /// <summary>
    /// Runs a piece of work off the UI thread and hands its outcome to a completion on the caller's
    /// (UI) context: the finished task and its exception (the work's own, not the AggregateException
    /// around it; an OperationCanceledException when it was cancelled), or null when it succeeded.
    /// </summary>
    internal static class ExecuteUtils
    {
        public static void ExecuteBackgroundTask(Action work, Action<Task, Exception> completed)
        {
            Task.Run(work).ContinueWith(task => completed(task, GetException(task)),
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        public static void ExecuteAsyncBackgroundTask(Func<Task> work, Action<Task, Exception> completed, CancellationToken cancellationToken)
        {
            // The completion runs whatever the outcome (it is not tied to the token), so callers can end
            // their busy state after a cancel too.
            Task.Run(work, cancellationToken).ContinueWith(task => completed(task, GetException(task)),
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static Exception GetException(Task task)
        {
            if (task.IsFaulted)
            {
                var exception = task.Exception.Flatten();
                return exception.InnerExceptions.Count == 1 ? exception.InnerException : exception;
            }

            return task.IsCanceled ? new OperationCanceledException() : null;
        }
    }
}
