/*
 * Once the host starts this background service, runs every registered initialization task
 * concurrently and logs each task's start. Any failure becomes a warning, so one failing task
 * neither stops the others nor faults the service.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using log4net;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Workers
{
    /// <summary>
    /// Runs the registered initialization tasks
    /// </summary>
    public class InitializationWorker : BackgroundService
    {
        private ILog _log;
        private readonly IFactory<IInitializationTask> _initializationTasks;

        /// <summary>
        /// Creates a new initialization worker.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="initializationTasks"></param>
        public InitializationWorker(ILog log, IFactory<IInitializationTask> initializationTasks)
        {
            _log = log;
            _initializationTasks = initializationTasks;
        }

        /// <summary>
        /// Executes all initialization tasks concurrently.
        /// </summary>
        protected async override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await InitializeAsync(stoppingToken);
        }

        private async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Select is lazy. Task.WhenAll enumerates it once, which calls ExecuteInitTaskAsync
            // for each instance and starts them all before awaiting.
            var tasks = _initializationTasks.GetInstances().Select(task => ExecuteInitTaskAsync(task, cancellationToken));
            await Task.WhenAll(tasks);
        }

        private async Task ExecuteInitTaskAsync(IInitializationTask task, CancellationToken cancellationToken)
        {
            // Only the type name labels the log lines, so two instances of the same type log
            // identically.
            var type = task.GetType().Name;
            try
            {
                _log.Info($"Init task: {type}");
                await task.InitializeAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                // Catches every exception, cancellation included, so ExecuteAsync completes
                // normally even when stoppingToken ends a task.
                _log.Warn($"Failed to execute an initalization task {type}", ex);
            }
        }
    }
}
