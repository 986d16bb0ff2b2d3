/*
 * Serialises asynchronous work through a single-slot SemaphoreSlim. A caller waits for its turn
 * and runs its delegate, and the slot is freed in finally whether the delegate succeeds or throws.
 * LockedTaskRunnerFactory gives each runner the host's ApplicationStopping token, so pending waits
 * end when the application begins shutting down. Each Create call returns a separate runner with
 * its own semaphore, so only callers that share one runner exclude each other.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Extensions.Hosting;

namespace Cyverex.ServiceManager.Common
{
    /// <summary>
    /// Task runner that ensures that only one instance of task will run at the time.
    /// </summary>
    public class LockedTaskRunner : ILockedTaskRunner, IDisposable
    {
        private readonly string name;
        private readonly ILog logger;
        private readonly CancellationToken appStopToken;

        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public LockedTaskRunner(ILog logger, CancellationToken appStopToken, string name)
        {
            this.logger = logger;
            this.name = name ?? string.Empty;
            this.appStopToken = appStopToken;
        }

        /// <summary>
        /// True while some caller holds the slot.
        /// </summary>
        public bool IsRunning => semaphore.CurrentCount == 0;

        /// <summary>
        /// Adapts a delegate that has no result to the generic overload by returning a placeholder
        /// 0.
        /// </summary>
        public async Task RunAsync(Func<Task> asyncMethod, CancellationToken cancellationToken = default)
        {
            await RunAsync(async delegate
            {
                await asyncMethod.Invoke();
                return 0;
            }, cancellationToken);
        }

        public async Task<T> RunAsync<T>(Func<Task<T>> asyncMethod, CancellationToken cancellationToken = default)
        {
            // Either the caller's token or application shutdown cancels the wait; the token is not
            // passed into asyncMethod, so it does not cancel the delegate once it has started.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, appStopToken);
            await semaphore.WaitAsync(cts.Token);
            try
            {
                return await asyncMethod.Invoke();
            }
            catch (Exception ex)
            {
                // Failures are logged at Info level and rethrown unchanged; the finally block
                // still frees the slot.
                logger.Info($"Locked execution {name} failed", ex);
                throw;
            }
            finally
            {
                semaphore.Release();
            }
        }

        public void Dispose()
        {
            // Calling Dispose twice does nothing more; the runner cannot be used after Dispose.
            semaphore?.Dispose();
            semaphore = null;
        }
    }

    /// <summary>
    /// Factory for <see cref="ILockedTaskRunner"/>
    /// </summary>
    public class LockedTaskRunnerFactory : ILockedTaskRunnerFactory
    {
        private readonly ILog logger;

        public LockedTaskRunnerFactory(ILog logger, IHostApplicationLifetime applicationLifetime)
        {
            this.logger = logger;
            appStopToken = applicationLifetime.ApplicationStopping;
        }

        public ILockedTaskRunner Create(string name = null) => new LockedTaskRunner(logger, appStopToken, name);
        private readonly CancellationToken appStopToken;
    }
}
