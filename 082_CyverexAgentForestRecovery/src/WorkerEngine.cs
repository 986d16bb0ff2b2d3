/*
 * Runs as a hosted background service that polls a workflow for actions, runs them one at a time
 * and reports each command's start, completion, failure and stop to the communication channel. A
 * small WorkerState is saved to a JSON file around every action. On the next start, a run that
 * ended without suspending or completing can then be detected and its command stopped on the
 * channel. Before the loop, the workflow is initialized, the saved state is loaded and its file
 * removed, and then the unexpected-shutdown check runs. A suspension breaks the loop, while a stop
 * request ends it and is handled in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Logging;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using log4net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery
{
    public class WorkerEngine : BackgroundService
    {
        private ILog _log;
        readonly ILogger _logger;
        readonly IWorkflow _workflow;
        private readonly ICommunicationChannel _channel;
        readonly IFileSerializer _fileSerializer;
        private int _pollingTimeout = 0;

        public int PollingTimeout
        {
            get
            {
                // Reads the value atomically: comparing with 0 and writing 0 leaves it unchanged,
                // so another thread can set the property while the loop reads it.
                return Interlocked.CompareExchange(ref _pollingTimeout, 0, 0);
            }
            set
            {
                Interlocked.Exchange(ref _pollingTimeout, value);
            }
        }

        public WorkerEngine(ILog log, IOptions<WorkerConfig> options, ILogger<WorkerEngine> logger,
            IWorkflow workflow, IFileSerializer fileSerializer, ICommunicationChannel channel)
        {
            _log = log;
            _logger = logger;
            _workflow = workflow;
            _channel = channel;
            _fileSerializer = fileSerializer;
            
            // Used by the loop as the delay in milliseconds between polls when the workflow has no
            // action.
            PollingTimeout = options.Value.WorkerPollingTimeout;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                _log.Info(EventLogMessages.WorkerStarted);
                _logger.LogInformation(Logging.Events.WorkerStarted, EventLogMessages.WorkerStarted);
                await ExecuteLoopAsync(stoppingToken);
            }
            finally
            {
                _log.Info(EventLogMessages.WorkerStopped);
                _logger.LogInformation(Logging.Events.WorkerStopped, EventLogMessages.WorkerStopped);
            }
        }

        async Task CheckUnexpectedShutdownAsync(WorkerState workerState)
        {
            try
            {
                // A saved state that is not suspended but still holds a context id means the
                // process ended in the middle of a command, because the id is cleared on
                // completion, on failure and on a host stop. Errors are only logged, so start-up
                // continues.
                if (workerState?.Suspended != true && !string.IsNullOrEmpty(workerState.LastcontextId))
                {
                    _log.Info("Unexpected shutdown detected");
                    _log.Info($"Trying to stop last task {workerState.LastcontextId}");
                    await _channel.StopAgentAsync(workerState.LastcontextId, Errors.AgentRebootUnexpected);
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        private async Task ExecuteLoopAsync(CancellationToken stoppingToken)
        {
            try
            {
                _workflow.Initialize();

                var workerState = new WorkerState();
                _fileSerializer.Load(WorkerState.PersistFileName, ref workerState, true);
                // The file is removed right after loading, so the next start can only see state
                // that this run saves.
                _fileSerializer.Remove(WorkerState.PersistFileName);

                await CheckUnexpectedShutdownAsync(workerState);

                do
                {
                    try
                    {
                        if (_workflow.HasAction())
                        {
                            // StartCommandAsync is sent only when the context id differs from the
                            // last one recorded. A context with several actions, or one resumed
                            // after suspension under the same id, is therefore started once.
                            if (workerState.CheckFlowSwitch(_workflow.Context.Id))
                            { 
                                await _channel.StartCommandAsync(_workflow.Context);
                            }

                            workerState.Suspended = false;
                            // Saved before the action runs, with Suspended false and the current
                            // id, so a crash during the action leaves the exact state that the
                            // next start treats as an unexpected shutdown.
                            _fileSerializer.Save<WorkerState>(workerState, WorkerState.PersistFileName, true);

                            var stateCopy = workerState;
                            var result = await _workflow.InvokeNextActionAsync(stoppingToken);
                            stateCopy.AddActionResult(result);

                            if (_workflow.State == WorkflowState.Done)
                            {
                                // On completion the results gathered from every action of this
                                // context are sent. The state is then cleared and saved, so the
                                // next start sees no pending command.
                                await _channel.CompleteCommandAsync(_workflow.Context, workerState.Results);
                                workerState.Reset();
                                _fileSerializer.Save<WorkerState>(workerState, WorkerState.PersistFileName, true);
                            }

                            if (_workflow.Suspending)
                            {
                                // The suspended flag is saved so the next start skips the
                                // unexpected-shutdown check and resumes under the same context id.
                                workerState.Suspended = true;
                                _fileSerializer.Save<WorkerState>(workerState, WorkerState.PersistFileName, true);
                                _log.Info($"Workflow suspended");
                                break;
                            }
                            
                            // Skips the polling delay so the next action runs at once; the loop
                            // condition is still checked.
                            continue;
                        }

                        // When a stop is requested this throws a cancellation exception, which the
                        // catch below handles before the loop condition ends the loop.
                        await Task.Delay(PollingTimeout, stoppingToken);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);

                        // Cancellation caused by the stop request is logged but not raised as a
                        // worker failure event.
                        if (!(e is TaskCanceledException || e is OperationCanceledException))
                            _logger.LogError(Logging.Events.WorkerFailed, e, EventLogMessages.WorkerFailed);

                        // A failure is reported unless the workflow already completed or none was
                        // started (a stop while idle). The state is then cleared so the failed
                        // context is not reported again after a restart.
                        if (_workflow.State != WorkflowState.Done && _workflow.Context != null)
                        {
                            await _channel.FailCommandAsync(_workflow.Context, e);
                            workerState.Reset();
                            _fileSerializer.Save<WorkerState>(workerState, WorkerState.PersistFileName, true);
                        }
                    }
                }
                while (!stoppingToken.IsCancellationRequested);
            }
            finally
            {
                // Runs only for a host stop that is not a suspension. A fresh state with no
                // context id is saved, so the next start does not report this stop again as an
                // unexpected reboot. The channel is told instead that the agent stopped for the
                // current context.
                if (stoppingToken.IsCancellationRequested && !_workflow.Suspending)
                {
                    _log.Debug ($"WorkerEngine.ExecuteLoopAsync finally IsCancellationRequested: {stoppingToken.IsCancellationRequested}, Suspending: {_workflow.Suspending}");
                    var workerState = new WorkerState()
                    { 
                        Suspended = _workflow.Suspending
                    };
                    _fileSerializer.Save<WorkerState>(workerState, WorkerState.PersistFileName, true);
                    if (_workflow.Context?.Id != null)
                        await _channel.StopAgentAsync(_workflow.Context.Id, Errors.AgentStopUnexpected);
                }
            }
        }
    }

    /// <summary>
    /// Bookkeeping kept between starts: the last context id seen, whether the workflow was
    /// suspended, and the results collected for the current context.
    /// </summary>
    public class WorkerState
    {
        public static string PersistFileName => "WorkerState.json";
        List<ActionResult> actionResults = new List<ActionResult>();
        /// <summary>
        /// The setter copies the given sequence into a new list, so later Add and Clear calls never
        /// touch the caller's collection.
        /// </summary>
        public IEnumerable<ActionResult> Results { get => actionResults; set => actionResults = new List<ActionResult>(value); }
        public string LastcontextId { get; set; }
        public bool Suspended { get; set; }

        public void Reset()
        {
            LastcontextId = null;
            Suspended = false;
            actionResults.Clear();
        }

        public bool CheckFlowSwitch(string contextId)
        {
            // Example: with LastcontextId null and contextId "A", the strings differ, the id
            // becomes "A" and true is returned; a second call with "A" returns false.
            if (String.Compare(LastcontextId, contextId) != 0)
            {
                LastcontextId = contextId;
                return true;
            }
            return false;
        }

        public void AddActionResult(ActionResult result)
        {
            if (result != null)
                actionResults.Add(result);
        }
    }
}
