/*
 * Runs a hosted loop that polls a management channel. While the local workflow is idle, it asks
 * for a command and starts the workflow with any command it gets; while the workflow runs, it
 * polls that command's state and cancels the workflow once the state is Cancelled or Finished.
 * Each successful pass resets the backoff and then sleeps for PollingTimeout. A failure that is
 * not a stop request is logged and retried after a delay that doubles each time, capped at ten
 * minutes. ExecuteLoopAsync creates its own ExponentialBackoff, which holds that growing delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DSInternals.DataStore;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Logging;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class ManagementWorker : BackgroundService
    {
        private readonly ILog _log;
        private readonly ILogger _logger;
        private readonly IWorkflow _workflow;
        private readonly ICommunicationChannel _managementChannel;
        private int _pollingTimeout;
        /// <summary>
        /// Interlocked reads and writes let another thread change the timeout and have the loop see
        /// it without a lock; the value is used as milliseconds by Task.Delay and is also handed to
        /// both channel calls.
        /// </summary>
        public int PollingTimeout {
            get => Interlocked.CompareExchange(ref _pollingTimeout, 0, 0);
            set => Interlocked.Exchange(ref _pollingTimeout, value);
        }

        public ManagementWorker(ILog log, IOptions<WorkerConfig> options, ILogger<ManagementWorker> logger, IWorkflow workflow, ICommunicationChannel managementChannel)
        {
            _log = log;
            _logger = logger;
            _workflow = workflow;
            _managementChannel = managementChannel;
            PollingTimeout = options.Value.CommandPollingTimeout;
        }

        /// <summary>
        /// The finally block logs the stop message even when the loop exits by throwing, as it does
        /// on shutdown.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
            _log.Info(EventLogMessages.ManagementWorkerStarted);
            _logger.LogInformation(Events.WorkerStarted, EventLogMessages.ManagementWorkerStarted);

            try {
                await ExecuteLoopAsync(stoppingToken);
            }
            finally {
                _log.Info(EventLogMessages.ManagementWorkerStopped);
                _logger.LogInformation(Events.WorkerStopped, EventLogMessages.ManagementWorkerStopped);
            }
        }

        private async Task ExecuteLoopAsync(CancellationToken stoppingToken)
        {
            // Consecutive failures wait 4, 8, 16 and so on up to 512 seconds; the next doubling
            // (1024) exceeds 600, so it holds at 600.
            var backoff = new ExponentialBackoff(
                TimeSpan.FromSeconds(4),
                TimeSpan.FromMinutes(10));

            // The previous state is passed back on each poll; null means nothing has been reported
            // yet for the current run.
            OperationState? state = null;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (_workflow.IsRunning)
                    {
                        state = await _managementChannel
                            .GetCommandStateAsync(
                                _workflow.Context,
                                state,
                                PollingTimeout,
                                stoppingToken);

                        // A management-side cancelled (stopped) or finished state cancels the local workflow.
                        if (state is OperationState.Cancelled or OperationState.Finished)
                            _workflow.Cancel();
                    }
                    else
                    {
                        // Clearing the state here stops the next workflow run from starting with
                        // the last run's state.
                        state = null;

                        var command = await _managementChannel.GetCommandAsync(
                            PollingTimeout,
                            stoppingToken);

                        if (command != null)
                            _workflow.Start(command);
                    }

                    backoff.Reset();
                    await Task.Delay(PollingTimeout, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // A stop request propagates out and ends the loop instead of being retried.
                    throw;
                }
                catch (Exception ex)
                {
                    // Cancellations that are not from stoppingToken, such as a channel timeout,
                    // are only warned about but still back off.
                    if (ex is TaskCanceledException)
                        _log.Warn(ex.Message);
                    else
                    {
                        _logger.LogError(Events.WorkerFailed, ex, EventLogMessages.ManagementWorkerFailed);
                        _log.Error(ex);
                    }

                    // If stoppingToken fires during this wait, the exception leaves the catch
                    // block and ends the loop.
                    await backoff.WaitAsync(stoppingToken);
                }
            }
        }

    }

    public class ExponentialBackoff
    {
        private readonly TimeSpan _initial;
        private readonly TimeSpan _max;
        private TimeSpan _current;

        public ExponentialBackoff(TimeSpan initial, TimeSpan max)
        {
            _initial = initial;
            _max = max;
            Reset();
        }

        public void Reset() => _current = _initial;

        public async Task WaitAsync(CancellationToken cancellationToken = default)
        {
            await Task.Delay(_current, cancellationToken);
            // The delay grows only after a wait completes, so a cancelled wait leaves it
            // unchanged.
            _current = _current * 2;
            if (_current > _max)
                _current = _max;
        }
    }

}
