using Microsoft.VisualStudio.Threading;
using System;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// This static class is provided as a way to call async methods
    /// from a syncronous method.
    /// 
    /// Reference: http://codereview.stackexchange.com/questions/111123/deadlock-safe-synchronous-wrappers-for-asynchronous-operations
    /// </summary>
    public static class AsyncHelper
    {
        /// <summary>
        /// Executes an async Task method which has a void return value synchronously
        /// </summary>
        /// <param name="asyncMethod">Task method to execute</param>
        public static void Run(Func<Task> asyncMethod)
        {
            // A fresh context per call has no main thread of its own, so the work is joined only
            // to this call and is disposed when the call returns.
            using var ctx = new JoinableTaskContext();
            var factory = new JoinableTaskFactory(ctx);

            // Blocks the calling thread until the task completes; an exception thrown by the task
            // is rethrown here.
            factory.Run(asyncMethod);
        }

        /// <summary>
        /// Executes an async Task method which has a T return type synchronously
        /// </summary>
        /// <param name="asyncMethod">Task method to execute</param>
        /// <returns></returns>
        public static T Run<T>(Func<Task<T>> asyncMethod)
        {
            // Same pattern as the void overload: one short-lived context per call, never shared
            // between calls.
            using var ctx = new JoinableTaskContext();
            var factory = new JoinableTaskFactory(ctx);

            return factory.Run(asyncMethod);
        }
    }
}
