/*
 * Lets remote forest recovery agents fetch, start, heartbeat, report on and finish their tasks,
 * all stored under the agent's "tasks" path through the request service. A task moves from idle to
 * started in StartCommandAsync and to finished in CompleteCommandAsync, and each step first
 * re-reads the task's state with GetCommandStateAsync. StopCommandAsync builds a warning result
 * and hands it to CompleteCommandAsync, so stopping follows the same state rules as completing.
 * Message reports are written to the message logger under the task's action, and they refresh the
 * task heartbeat.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Agent;

/// <inheritdoc cref="IAgentClientService" />
public class AgentClientService : IAgentClientService
{
    /// <summary>
    /// The log4net logger records the agent traffic, while messageLogger records agent messages
    /// against workflow actions.
    /// </summary>
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IMessageLogger messageLogger;
    private readonly IJobWorkflowService workflowService;

    /// <summary>
    ///     Initializes a new instance of type <see cref="AgentClientService" />.
    /// </summary>
    /// <param name="logger">An instance of the <see cref="ILog" /></param>
    /// <param name="requestService">An instance of <see cref="IRequestService" />.</param>
    /// <param name="messageLogger">An instance of <see cref="IMessageLogger" />.</param>
    /// <param name="workflowService">An instance of the <see cref="IJobWorkflowService" /></param>
    public AgentClientService(
        ILog logger,
        IRequestService requestService,
        IMessageLogger messageLogger,
        IJobWorkflowService workflowService)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.messageLogger = messageLogger;
        this.workflowService = workflowService;
    }


    /// <inheritdoc />
    public async Task<forestAgentCommand?> GetCommandAsync(string agentId, string ipAddress)
    {
        // Returns at most one task: the first whose executionState is idle. Only the command and
        // id fields are requested.
        var command = await requestService.SearchFirstAsync<agentTask>(
            GraphPath.Build(GraphPath.Agents, agentId, "tasks"),
            new[] { "command", "id" },
            new FilterOption[] { new($"{nameof(agentTask.executionState)} eq '{taskExecutionState.idle}'") });

        // No idle task, or a task with no command, gives null, meaning there is nothing to run.
        if (command?.command == null)
        {
            return null;
        }

        // The stored command is turned into the forest command type. The task id is copied onto it
        // so the agent can name this task in later start, report and complete calls.
        var result = command.command.ToDerivedType<forestAgentCommand>();
        result.id = command.id;

        logger.Info($"Agent Id: {agentId} Getting command {result.id} {result.name} IP: {ipAddress}");

        return result;
    }


    /// <inheritdoc />
    public async Task<taskExecutionState> GetCommandStateAsync(string agentId, string taskId, string ipAddress,
        bool updateHeartBeat)
    {
        // Only executionState is read here, which keeps the lookup small because it runs before
        // every start and complete.
        var task = await requestService.TryGetAsync<agentTask>(
            GraphPath.Build(GraphPath.Agents, agentId, "tasks", taskId),
            new[] { nameof(agentTask.executionState) });

        if (task == null)
        {
            // A task that no longer exists is reported as cancelled, so the agent treats a deleted
            // task the same as a cancelled one.
            return taskExecutionState.cancelled;
        }

        if (updateHeartBeat)
        {
            // The heartbeat is written after the state is read, so the returned state is the one
            // read before the update.
            await UpdateTaskAsync(agentId, taskId, new agentTask { heartBeatDateTime = DateTime.UtcNow }, ipAddress);
        }

        return task.executionState;
    }

    /// <inheritdoc />
    public async Task<taskExecutionState> StartCommandAsync(string agentId, string taskId, string ipAddress)
    {
        logger.Info($"Agent Id: {agentId} Starting command {taskId} IP: {ipAddress}");

        var taskState = await GetCommandStateAsync(agentId, taskId, ipAddress, false);
        // Only idle tasks may start. Any other state is returned unchanged, for example cancelled
        // for a missing task, and the agent can act on it.
        if (taskState != taskExecutionState.idle)
        {
            logger.Warn($"Failed to start task {taskId} State: {taskState} IP: {ipAddress}");
            return taskState;
        }

        var patch = new agentTask
        {
            executionState = taskExecutionState.started, heartBeatDateTime = DateTime.UtcNow,
            startedDateTime = DateTime.UtcNow
        };

        await UpdateTaskAsync(agentId, taskId, patch, ipAddress);

        // Returns started from the patch itself, without reading the task back.
        return patch.executionState;
    }


    /// <inheritdoc />
    public async Task CompleteCommandAsync(string agentId, forestAgentCommandResult? result, string ipAddress)
    {
        var taskId = result?.id;

        // Guarded so the error list is not joined into a string when info logging is off.
        if (logger.IsInfoEnabled)
        {
            var messages = result?.errors?.Select(e => e.message).ToArray() ?? Array.Empty<string>();
            logger.Info($"Agent Id: {agentId} Completing command {taskId} Result: {result?.executionResult} Errors: {string.Join(", ", messages)} IP: {ipAddress}");
        }

        var taskState = await GetCommandStateAsync(agentId, taskId!, ipAddress, false);
        // Completion is accepted only from started or cancelled. An idle task, for instance, is
        // logged and left untouched.
        if (taskState is not taskExecutionState.started and not taskExecutionState.cancelled and not taskExecutionState.cancelled)
        {
            logger.Warn($"Failed to complete task {taskId} State: {taskState} IP: {ipAddress}");
            return;
        }

        // A single timestamp keeps completion time and final heartbeat equal.
        var completionTime = DateTime.UtcNow;

        // The whole result is kept as commandResult, and executionResult and errors are also
        // copied onto the task's own fields.
        var patch = new agentTask
        {
            executionState = taskExecutionState.finished,
            executionResult = result!.executionResult,
            completionDatetime = completionTime,
            heartBeatDateTime = completionTime,
            commandResult = result,
            errors = result.errors
        };

        // Note that we don't support detailed troubleshooting reports. Unlike tenant recovery, forest recovery
        // sends messages immediately. So there's no need to export a debugging payload here.

        await UpdateTaskAsync(agentId, taskId!, patch, ipAddress);
    }


    /// <inheritdoc />
    public async Task ReportMessageAsync(string agentId, string taskId, string message, severity severity,
        string ipAddress)
    {
        logger.Info($"Agent Id: {agentId} Command Id: {taskId} Message: {message} Severity: {severity} IP: {ipAddress}");

        // Note that we don't support detailed troubleshooting reports. Unlike tenant recovery, forest recovery
        // sends messages immediately. So there's no need to export a debugging payload here.

        if (await messageLogger.IsLevelEnabledAsync(severity))
        {
            var task = await requestService.TryGetAsync<agentTask>(
                GraphPath.Build(GraphPath.Agents, agentId, "tasks", taskId),
                new[] { nameof(agentTask.executionState), nameof(agentTask.agentId), nameof(agentTask.action) });

            // Reporting against a missing or cancelled task is a bad request, which tells the
            // agent the task is gone.
            if (task == null || task.executionState == taskExecutionState.cancelled)
            {
                logger.Warn($"Failed to report task {taskId} message. State: {task?.executionState} Action: {task?.action}  IP: {ipAddress}");
                throw new BadRequestException();
            }

            // A task with no action has no workflow place to log under, so the message is dropped.
            // This early return also skips the heartbeat update.
            if (task.action == null)
            {
                logger.Info($"Skip reporting task {taskId} message. State: {task?.executionState} Action: {task?.action}  IP: {ipAddress}");
                return;
            }

            var host = await requestService.TryGetAsync<managedHost>(
                GraphPath.Build(GraphPath.Agents, agentId, "host"));
            if (host == null)
            {
                logger.Warn($"Failed to report task {taskId} message: host not found. IP: {ipAddress}");
                throw new BadRequestException();
            }

            // TargetObject is passed on only when a workflow item is found for the action,
            // otherwise null.
            var workflowItem = await workflowService.GetActionItemAsync(task.action);

            await messageLogger.LogMessageAsync(task.action.fullExecutionPath, task.action, host, workflowItem?.TargetObject, severity, null, null, message);
        } else
        {
            logger.Debug($"Suppressing agent message. Agent Id: {agentId} Command Id: {taskId}");
        }

        // Reached after a logged or suppressed message, and this refreshes the task heartbeat.
        await UpdateTaskAsync(agentId, taskId, new agentTask { heartBeatDateTime = DateTime.UtcNow }, ipAddress);
    }

    /// <inheritdoc />
    public async Task UpdateTaskAsync(string agentId, string taskId, agentTask patch, string ipAddress)
    {
        // Sends only the fields set on the patch object, as every caller in this class builds a
        // partial agentTask.
        await requestService.UpdateAsync(GraphPath.Build(GraphPath.Agents, agentId, "tasks", taskId), patch);
    }

    /// <inheritdoc />
    public async Task UpdateHeartBeatTimeAsync(string agentId, string ipAddress)
    {
        // Heartbeat for the agent record itself, not for any of its tasks.
        var patch = new agent
        {
            heartBeatDateTime = DateTime.UtcNow
        };

        await requestService.UpdateNoResponseAsync(GraphPath.Build(GraphPath.Agents, agentId), patch);
    }


    /// <inheritdoc />
    public async Task StopCommandAsync(string taskId, string agentId, string ipAddress, string reason,
        bool initiatedByagent)
    {
        logger.Info($"Trying to Stop latest tasks of agent {agentId}. IP: {ipAddress}");

        forestAgentCommandResult result;

        // A stop started by the agent carries its reason in an aborted result type. A stop from
        // the server side uses the plain result type.
        if (initiatedByagent)
        {
            result = new abortedAgentCommandResult { reason = reason };
        }
        else
        {
            result = new forestAgentCommandResult();
        }

        result.id = taskId;
        // Every stop is recorded as a warning with a single error whose message is the reason.
        result.executionResult = executionResult.warning;
        result.errors = new[] { new executionError { message = reason } };

        logger.Info($"Stop command {taskId}. Reason: {reason}. AgentId: {agentId}. IP: {ipAddress}");

        // Because completion rules apply, stopping an idle task only logs a warning. Stopping a
        // started or cancelled task marks it finished.
        await CompleteCommandAsync(agentId, result, ipAddress);
    }
}
