/*
 * Runs commands on a managed host's agent by creating a task record under that agent's tasks path
 * and then polling the record until the agent moves it through its execution states. The
 * command-running entry points resolve the agent from the host link, check it is approved, warn if
 * it looks offline, create the task, log a start event, and wait through the idle, started and
 * cancelling phases. Each wait ends when the state changes, or times out when no fresh heartbeat
 * arrives in time. The typed entry points turn the final task into an action result, retry once on
 * an aborted command, and log a completion event.
 */
namespace Cyverex.ServiceManager.ForestRecovery.Agent;

using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;
using Errors = Cyverex.ServiceManager.Resources.Errors;
using Messages = Cyverex.ServiceManager.Resources.Messages;

public class AgentTaskService : IAgentTaskService
{
    /// <summary>
    /// Poll interval in milliseconds between task state reads, passed to Task.Delay.
    /// </summary>
    private const int TaskPollTimeout = 3000;
    /// <summary>
    /// The start, cancellation and execution defaults are in seconds, because the wait loop applies
    /// them with AddSeconds.
    /// </summary>
    private const int DefaultStartTimeout = 300;
    private const int DefaultCancellationTimeout = 180;
    private const int DefaultExecutionTimeout = 1800;

    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IAnnotationHelper annotationHelper;
    private readonly IJobWorkflowService workflowService;
    private readonly IMessageLogService messageLogService;

    /// <summary>
    /// Property name lists that limit the agent and task reads to the fields the health check and
    /// the polling loop need.
    /// </summary>
    private readonly string[] agentHealthProps = GetAgentHealthProps();
    private readonly string[] agentTaskStateProps = GetAgentTaskStateProps();

    public AgentTaskService(
        ILog logger,
        IRequestService requestService,
        IMessageLogService messageLogService,
        IJobWorkflowService workflowService,
        IAnnotationHelper annotationHelper)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.messageLogService = messageLogService;
        this.annotationHelper = annotationHelper;
        this.workflowService = workflowService;
    }

    public async Task<agentTask> CreateAsync(
        string agentId,
        string activityId,
        agentCommand command)
    {
        // A level of none means the caller left it unset, so the current level from the message
        // log service is filled in before the command is sent.
        if (command.messageLogLevel == severity.none)
        {
            command.messageLogLevel = await this.messageLogService.GetLevelAsync();
        }

        // New tasks start idle; the wait loop later treats a move away from idle as the agent
        // picking the task up.
        agentTask task = new()
        {
            agentId = agentId,
            actionId = activityId,
            executionState = taskExecutionState.idle,
            command = command,
        };

        return await this.requestService.CreateAsync<agentTask>(
            GraphPath.Build(GraphPath.Agents, agentId, "tasks"),
            task);
    }

    public Task<agentTask?> TryGetAsync(string agentId, string taskId)
    {
        return this.requestService.TryGetAsync<agentTask>(
            GraphPath.Build(GraphPath.Agents, agentId, "tasks", taskId));
    }

    /// <summary>
    /// Sends a partial update carrying only the cancelling state, then waits without a cancellation
    /// token until the agent moves the task out of cancelling. It returns that next state, or
    /// rethrows after logging if the update or the wait fails.
    /// </summary>
    public async Task<taskExecutionState> CancelAsync(string agentId, string taskId, int waitTimeOut)
    {
        try
        {
            agentTask task = new()
            {
                executionState = taskExecutionState.cancelling,
            };
            await this.requestService.UpdateAsync(
                GraphPath.Build(GraphPath.Agents, agentId, "tasks", taskId),
                task);
            return await this.WaitWhileStateChangesAsync(
                agentId,
                taskId,
                taskExecutionState.cancelling,
                waitTimeOut,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Failed to cacnel agent task {agentId}:{taskId}", ex);
            throw;
        }
    }

    /// <summary>
    /// Polls the task every TaskPollTimeout ms until its state differs from currentState, and
    /// returns the new state. The timeout counts from the latest heartbeat seen, starting from the
    /// call time. For example, with waitTimeOut 300, a task that never beats times out after about
    /// 300 s; a heartbeat 100 s in moves the deadline to 400 s after the call.
    /// </summary>
    private async Task<taskExecutionState> WaitWhileStateChangesAsync(
        string agentId,
        string taskId,
        taskExecutionState currentState,
        int waitTimeOut,
        CancellationToken token)
    {
        try
        {
            DateTime lastBeatTime = DateTime.UtcNow;
            while (true)
            {
                agentTask task = await this.GetTaskAsync(agentId, taskId);
                if (task.executionState != currentState)
                {
                    return task.executionState;
                }

                // Only a newer heartbeat moves the deadline forward, so an old heartbeat from
                // before the wait began cannot shorten it.
                if (task.heartBeatDateTime > lastBeatTime)
                {
                    lastBeatTime = task.heartBeatDateTime;
                }

                DateTime lastHeartBeatDueTime = lastBeatTime.AddSeconds(waitTimeOut);
                if (DateTime.UtcNow > lastHeartBeatDueTime)
                {
                    this.logger.Error($"Agent task {task.id} execution timeout. Last heartbeat: {task.heartBeatDateTime}");
                    throw new TimeoutException();
                }

                // Cancellation through the token surfaces as OperationCanceledException, which
                // ExecuteCommandImplAsync catches to cancel the remote task.
                await Task.Delay(TaskPollTimeout, token);
                token.ThrowIfCancellationRequested();
            }
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Failed to get agent task state {agentId}:{taskId}", ex);
            throw;
        }
    }

    public Task<agentTask> ExecuteCommandAsync(IJobActionContext context, agentCommand command)
    {
        // Both config-driven overloads read the timeouts and the host link from the action's agent
        // config and fail argument validation when it is absent.
        agentActionConfig? config = context.GetConfig<agentActionConfig>();
        EnsureThat.EnsureArg.IsNotNull(config);

        return this.ExecuteCommandImplAsync(
            context,
            config.startTimeout,
            config.executionTimeout,
            config.managedHost,
            command);
    }

    public Task<T> ExecuteCommandAsync<T>(IJobActionContext agenActionContext, agentCommand command)
        where T : agentActionResult, new()
    {
        agentActionConfig? config = agenActionContext.GetConfig<agentActionConfig>();
        EnsureThat.EnsureArg.IsNotNull(config);

        return this.ExecuteCommandAsync<T>(
           agenActionContext,
           config.startTimeout,
           config.executionTimeout,
           config.managedHost,
           command);
    }

    /// <summary>
    /// Runs the command and builds a typed result from the final task. An aborted command result is
    /// reported as a warning and the command is run once more; the second result is used as it
    /// comes back. A completion event chosen from the execution result is then logged.
    /// </summary>
    public async Task<T> ExecuteCommandAsync<T>(
        IJobActionContext context,
        int? startTimeout,
        int? executionTimeout,
        softLink? managedHost,
        agentCommand command)
        where T : agentActionResult, new()
    {
        agentTask task = await this.ExecuteCommandImplAsync(
            context,
            startTimeout,
            executionTimeout,
            managedHost,
            command);

        T result = await this.CreateResultAsync<T>(context, task);

        IJobWorkflowItem? item = await this.workflowService.GetActionItemAsync(context);
        string taskName = this.annotationHelper.GetDisplayName(command.objectType) ?? command.name;

        if (result?.commandResult is abortedAgentCommandResult aborted)
        {
            this.logger.Error($"Agent command {taskName} was unexpectedly aborted. Reason: {aborted?.reason} ");
            await context.Messages.ReportWarningAsync(item?.TargetObject, Messages.Forest_AgentTaskAborted, taskName, aborted?.reason);

            task = await this.ExecuteCommandImplAsync(
                context, startTimeout,
                executionTimeout,
                managedHost,
                command);

            result = await this.CreateResultAsync<T>(context, task);
        }

        EventLogId eventLogId = EventLogId.AgentActionCompletedSuccessfully;
        // A failure maps to the completed-with-errors event and a cancelled result maps to the
        // cancelled event; any other result keeps the success event.
        if (result.executionResult == executionResult.failure)
        {
            eventLogId = EventLogId.AgentActionCompletedWithErrors;
        }
        else if (result.executionResult == executionResult.failure
            || result.executionResult == executionResult.cancelled)
        {
            eventLogId = EventLogId.ActionCancelled;
        }

        await context.Messages.LogEventAsync(
            managedHost,
            item?.TargetObject,
            eventLogId,
            MessageParams.Build(
                "Task", taskName,
                "Task ID", task.id,
                "Record ID", context.ActionId,
                "Agent", managedHost?.objectName),
            result.errors,
            taskName);

        return result;
    }

    /// <summary>
    /// The result always carries the action id and idleRun false. With a task, errors come from the
    /// command result when there is one, otherwise from the task itself. An execution result of
    /// none on a task still idle means the agent never picked it up, so it is reported as
    /// cancelled.
    /// </summary>
    private Task<T> CreateResultAsync<T>(IJobActionContext context, agentTask? task)
        where T : agentActionResult, new()
    {
        T result = new()
        {
            id = context.ActionId,
            idleRun = false,
        };

        if (task != null)
        {
            result.errors = task.commandResult?.errors ?? task.errors;
            result.commandResult = task.commandResult;
            if (task.executionResult != executionResult.none)
            {
                result.executionResult = task.executionResult;
            }
            else if (task.executionState == taskExecutionState.idle)
            {
                result.executionResult = executionResult.cancelled;
            }
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Binds the generic wait to this task and to the job's cancellation token, so cancelling the
    /// job interrupts polling.
    /// </summary>
    private Task<taskExecutionState> WaitStateChangesAsync(
        IJobActionContext context,
        agentTask task,
        taskExecutionState state,
        int timeout)
    {
        return this.WaitWhileStateChangesAsync(
            task.agentId,
            task.id,
            state,
            timeout,
            context.CancellationToken);
    }

    /// <summary>
    /// The agent is looked up under the host's object path plus "agent". A missing path or a
    /// missing agent both raise NotFoundException, the latter naming the host.
    /// </summary>
    protected async Task<agent> GetAgentAsync(softLink? managedHost)
    {
        string? path = managedHost?.objectPath;
        if (string.IsNullOrEmpty(path))
        {
            throw new NotFoundException();
        }

        agent? agent = await this.requestService
            .TryGetAsync<agent>(
                GraphPath.Build(path, "agent"));

        if (agent == null)
        {
            throw new NotFoundException(Errors.Forest_NoHostAgent, managedHost?.objectName);
        }

        return agent;
    }

    private async Task<agentTask> ExecuteCommandImplAsync(
        IJobActionContext context,
        int? startTimeout,
        int? executionTimeout,
        softLink? managedHost,
        agentCommand command)
    {
        // The agent is fetched twice: first to resolve its id from the host, then by id with only
        // the health properties used in the checks below.
        agent agent = await this.GetAgentAsync(managedHost);
        agentTask? task = null;
        agentTask? result;
        try
        {
            agent = await this.GetAgentHealthAsync(agent!.id);
            // Only approved agents can take tasks; any other registration status stops here with
            // UnavailableException before a task is created.
            if (agent.Get<agentRegistrationStatus>(nameof(agent.registrationStatus)) != agentRegistrationStatus.approved)
            {
                throw new UnavailableException(
                    string.Format(Errors.Agent_NonApproved, agent?.host?.name));
            }

            // An offline agent only produces a warning, with the last heartbeat time when one was
            // recorded; the task is still created so a late agent can pick it up.
            if (!agent.IsAgentOnline())
            {
                if (agent.IsValueSet(nameof(agent.heartBeatDateTime)))
                {
                    await context.Messages.ReportWarningAsync(
                        Errors.Agent_NotRespondingTimestamp,
                        agent?.host?.name,
                        agent!.heartBeatDateTime.FormatWithTimeZone());
                }
                else
                {
                    await context.Messages.ReportWarningAsync(
                        Errors.Agent_NotResponding,
                        agent?.host?.name);
                }
            }

            task = await this.CreateAsync(
                    agent!.id,
                    context.ActionId,
                    command);

            string taskName = this.annotationHelper.GetDisplayName(command.objectType) ?? command.name;

            IJobWorkflowItem? item = await this.workflowService.GetActionItemAsync(context);
            await context.Messages.LogEventAsync(
                managedHost,
                item?.TargetObject,
                EventLogId.AgentActionStarted,
                MessageParams.Build(
                    "Task", taskName,
                    "Task ID", task.id,
                    "Record ID", context.ActionId,
                    "Agent", managedHost?.objectName),
                null,
                taskName);

            // First phase: wait up to the start timeout for the agent to leave idle. A started
            // task then gets the execution timeout, and a task found cancelling gets one more
            // wait. A null or zero configured value falls back to the default.
            taskExecutionState executionState = await this.WaitStateChangesAsync(
                context,
                task,
                taskExecutionState.idle,
                GetTimeoutOrDefault(startTimeout, DefaultStartTimeout));

            if (executionState == taskExecutionState.started)
            {
                executionState = await this.WaitStateChangesAsync(
                    context,
                    task,
                    executionState,
                    GetTimeoutOrDefault(executionTimeout, DefaultExecutionTimeout));
            }

            if (executionState == taskExecutionState.cancelling)
            {
                executionState = await this.WaitStateChangesAsync(
                    context,
                    task,
                    executionState,
                    GetTimeoutOrDefault(executionTimeout, DefaultStartTimeout));
            }

            // The full task is re-read after the waits, because the polling reads fetch only the
            // id, state and heartbeat.
            result = await this.TryGetAsync(task.agentId, task.id);
        }
        catch (OperationCanceledException)
        {
            // Stop execution
            if (context.IsCancellationRequested && task != null)
            {
                await this.CancelAsync(task.agentId, task.id, DefaultCancellationTimeout);
            }

            throw;
        }

        return result!;
    }

    private Task<agent?> GetAgentHealthAsync(string agentId)
    {
        return this.requestService.TryGetAsync<agent>(
            GraphPath.Build(GraphPath.Agents, agentId),
            this.agentHealthProps);
    }

    /// <summary>
    /// Uses GetAsync rather than TryGetAsync, so a task that cannot be read makes the polling loop
    /// throw instead of returning null. Failures are logged and rethrown.
    /// </summary>
    private async Task<agentTask?> GetTaskAsync(string agentId, string taskId)
    {
        try
        {
            string path = GraphPath.Build(GraphPath.Agents, agentId, "tasks", taskId);
            return await this.requestService.GetAsync<agentTask>(path, this.agentTaskStateProps);
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Failed to get agent task state. {agentId}:{taskId}", ex);
            throw;
        }
    }

    private static string[] GetAgentHealthProps()
    {
        return new string[]
        {
                nameof(agent.id),
                nameof(agent.name),
                nameof(agent.host),
                nameof(agent.heartBeatDateTime),
                nameof(agent.lastRespondPeriod),
                nameof(agent.unrespondingTimeout),
                nameof(agent.status),
                nameof(agent.registrationStatus)
        };
    }

    private static string[] GetAgentTaskStateProps()
    {
        return new string[]
        {
                nameof(agentTask.id),
                nameof(agentTask.executionState),
                nameof(agentTask.heartBeatDateTime)
        };
    }

    /// <summary>
    /// Null or zero selects the default, and any other value is used as given. For example, (null,
    /// 300) gives 300, (0, 1800) gives 1800 and (60, 300) gives 60.
    /// </summary>
    internal static int GetTimeoutOrDefault(int? definedValue, int defaultValue)
    {
        if (definedValue.HasValue && definedValue.Value != 0)
        {
            return definedValue.Value;
        }

        return defaultValue;
    }
}
