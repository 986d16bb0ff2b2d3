using Cyverex.Agent.ForestRecovery.Common.Contracts;
using log4net;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Services
{
    /// <summary>
    /// Runs first among the start-up tasks and records in the agent log when this agent process
    /// started, so an unexpected restart (a crash, or a reboot during a workflow) can be told apart
    /// in the log from the resumed workflow that follows it.
    /// </summary>
    public class WatchDogInitTask : IInitializationTask
    {
        private readonly ILog _log;

        public WatchDogInitTask(ILog log)
        {
            _log = log;
        }

        public Task InitializeAsync(CancellationToken stoppingToken)
        {
            using var process = Process.GetCurrentProcess();
            _log.Info($"Agent process {process.Id} started at {process.StartTime.ToUniversalTime():u}");
            return Task.CompletedTask;
        }
    }
}
