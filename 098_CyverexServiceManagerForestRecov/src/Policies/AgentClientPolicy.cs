/*
 * Intercepts graph actions on managed hosts and agents before they run, handles the ones it
 * recognises, and marks each handled request with this policy's id and any result. On a host,
 * "sendCommand" looks up the host's agent and queues the command as a new agent task. On an agent,
 * the command actions are forwarded to the agent client service, and all but "stopAgent" also
 * refresh the calling agent's heartbeat. "getCommand" and "getCommandState" can long-poll:
 * RunPollingRequest repeats the call until a result condition holds or the configured timeout
 * passes, then makes one last call. Heartbeats are recorded only when the caller is the
 * authenticated agent named in the path, and heartbeat failures are logged rather than thrown.
 */
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Policies;

public sealed class AgentClientPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType agentType;
    private readonly IEdmEntityType hostType;
    private readonly IAgentClientService agentClientService;
    private readonly IAgentTaskService agentTaskService;
    private readonly IRequestService requestService;
    private readonly ISchema schema;
    private readonly ILog log;
    /// <summary>
    /// Read from AgentSettings as whole seconds, and used only when a request passes a nonzero
    /// longPollInterval.
    /// </summary>
    private readonly TimeSpan LongPollingTimeout;

    /// <summary>
    /// Registers as a PreExecute policy under the built-in SystemBackup id, and resolves the two
    /// entity types once so each request can be matched with a plain comparison.
    /// </summary>
    public AgentClientPolicy(
        ILog logger,
        ISchema schema,
        IRequestService requestService,
        IAgentClientService agentClientService,
        IAgentTaskService agentTaskService,
        IOptions<AgentSettings> options
    )
        : base(logger, Policy.Contracts.PolicyType.PreExecute, Policy.Contracts.BuiltinPolicyId.SystemBackup)
    {
        log = logger;
        this.agentClientService = agentClientService;
        this.agentTaskService = agentTaskService;
        this.requestService = requestService;
        this.schema = schema;
        agentType = schema.GetEntityType("cyverex.graph.agent");
        hostType = schema.GetEntityType("cyverex.graph.managedHost");
        LongPollingTimeout = TimeSpan.FromSeconds(options.Value.LongPollingTimeout);
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        // Requests whose entity type is neither a host nor an agent fall through both checks
        // untouched.
        if (request.EntityType == hostType)
        {
            await ExecuteHostActionAsync(request);
        }

        if (request.EntityType == agentType)
        {
            await ExecuteAgentActionAsync(request);
        }
    }

    private async Task ExecuteAgentActionAsync(ActionRequest request)
    {
        object? result = null;
        if (request.Action.Equals("getCommand", StringComparison.OrdinalIgnoreCase))
        {
            // longPollInterval is in milliseconds, and 0 disables polling. With 500 and a
            // 30-second setting, the command is fetched about every 500 ms for up to 30 seconds,
            // then fetched once more. With 0 the timeout is zero, so exactly one fetch is made.
            var pollingInterval = request.GetParameter<int>("longPollInterval", 0);
            var agentTimeout = pollingInterval != 0 ? LongPollingTimeout : TimeSpan.Zero;
            result = await RunPollingRequest(
                agentTimeout,
                TimeSpan.FromMilliseconds(pollingInterval),
                async () =>
                {
                    await UpdateAgentHeartBeatTimeAsync(request);
                    return await agentClientService.GetCommandAsync(request.Path.LastKey, request.Context?.Connection?.RemoteAddress);
                },
                response => Task.FromResult(response != null),
                request.CancellationToken
            );
        }
        else if (request.Action.Equals("getCommandState", StringComparison.OrdinalIgnoreCase))
        {
            var id = GetRequiredParameter<string>(request, "id");
            var exceptString = request.GetParameter<string>("except", null);
            // If "except" is missing, any state is returned at once. If it does not parse, except
            // keeps the enum's default value and the poll waits for the state to differ from that.
            _ = Enum.TryParse(exceptString, true, out taskExecutionState except);
            var pollingInterval = request.GetParameter<int>("longPollInterval", 0);
            var agentTimeout = pollingInterval != 0 ? LongPollingTimeout : TimeSpan.Zero;
            result = await RunPollingRequest(
                agentTimeout,
                TimeSpan.FromMilliseconds(pollingInterval),
                async () =>
                {
                    await UpdateAgentHeartBeatTimeAsync(request);
                    return await agentClientService.GetCommandStateAsync(request.Path.LastKey, id, request.Context?.Connection?.RemoteAddress, false);
                },
                response => Task.FromResult(exceptString == null || response != except),
                request.CancellationToken
            );
        }
        else if (request.Action.Equals("startCommand", StringComparison.OrdinalIgnoreCase))
        {
            // The heartbeat is refreshed only after the start succeeds, because an exception from
            // the service skips it.
            var commandId = GetRequiredParameter<string>(request, "id");
            result = await agentClientService.StartCommandAsync(request.Path.LastKey, commandId, request.Context?.Connection?.RemoteAddress);
            await UpdateAgentHeartBeatTimeAsync(request);
        }
        else if (request.Action.Equals("completeCommand", StringComparison.OrdinalIgnoreCase))
        {
            // Diagnostic logging of which parameters arrived, useful when "result" fails to bind.
            log.Debug($"request.Parameters.Count {request.Parameters.Count}");
            log.Debug($"request.Parameters {string.Join(";", request.Parameters.Keys)}");

            // The generic graph object is converted through the schema into the forest command
            // result type before it is stored.
            var commandResult = GetRequiredParameter<GraphObject>(request, "result").ToDerivedType<forestAgentCommandResult>(schema);
            await agentClientService.CompleteCommandAsync(request.Path.LastKey, commandResult, request.Context?.Connection?.RemoteAddress);
            await UpdateAgentHeartBeatTimeAsync(request);
        }
        else if (request.Action.Equals("reportCommandMessage", StringComparison.OrdinalIgnoreCase))
        {
            var id = GetRequiredParameter<string>(request, "id");
            var message = GetRequiredParameter<string>(request, "message");
            // Severity is optional and defaults to informational.
            var severity = request.GetParameter("severity", ServiceManager.Schema.Contracts.severity.informational);

            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(message))
            {
                throw new BadRequestException();
            }

            await agentClientService.ReportMessageAsync(request.Path.LastKey, id, message, severity, request.Context?.Connection?.RemoteAddress);
            await UpdateAgentHeartBeatTimeAsync(request);
        }
        else if (request.Action.Equals("stopAgent", StringComparison.OrdinalIgnoreCase))
        {
            var taskId = GetRequiredParameter<string>(request, "taskId");
            var reason = GetRequiredParameter<string>(request, "reason");
            var agentId = request.Path.LastKey;
            // forced is true only when the caller's external account id matches the agent key in
            // the path, that is, an agent stopping itself. With no context it is false.
            var forced = request.Context?.ExternalAccountId?.IsIdEqual(agentId) == true;
            await agentClientService.StopCommandAsync(taskId, agentId, request.Context?.Connection?.RemoteAddress, reason, forced);
        }
        else
        {
            // Unrecognised agent actions leave the request unclaimed, with no handler id and no
            // result.
            return;
        }

        // The result stays null for completeCommand, reportCommandMessage and stopAgent.
        request.SetHandlerId(Id);
        request.SetResult(result);
    }

    /// <summary>
    /// With a zero timeout the loop is skipped and the activity runs exactly once. Otherwise the
    /// elapsed time is checked before each attempt. For example, with a 30 s timeout, a 10 s
    /// interval and instant calls, there are attempts at 0, 10 and 20 s, the loop exits at 30 s,
    /// and the final call makes four calls in total.
    /// </summary>
    private async Task<T?> RunPollingRequest<T>(
        TimeSpan pollTimeout,
        TimeSpan pollInterval,
        Func<Task<T?>> activity,
        Func<T?, Task<bool>> resultAvailable,
        CancellationToken token
    )
    {
        if (pollTimeout != TimeSpan.Zero)
        {
            var startTime = DateTime.UtcNow;
            while (DateTime.UtcNow.Subtract(startTime) < pollTimeout)
            {
                var response = await activity();
                if (await resultAvailable(response))
                {
                    return response;
                }

                // The delay observes the token, so cancellation ends the poll with an exception
                // instead of a result.
                await Task.Delay(pollInterval, token);
            }
        }

        // Final attempt, report back the result regardless
        return await activity();
    }

    private async Task ExecuteHostActionAsync(ActionRequest request)
    {
        if (request.Action.Equals("sendCommand", StringComparison.OrdinalIgnoreCase))
        {
            // The parameter must bind to a forestAgentCommand; any other graph object is rejected
            // as a bad request.
            if (GetRequiredParameter<GraphObject>(request, "command") is not forestAgentCommand command)
            {
                throw new BadRequestException();
            }

            var hostId = request.Path.LastKeyByType(hostType);
            if (string.IsNullOrEmpty(hostId))
            {
                throw new BadRequestException();
            }

            // Reads the host's agent navigation and asks only for its id. A null result means the
            // host has no reachable agent, and the request gets a not-found error.
            var host = await requestService.TryGetAsync(
                GraphPath.Build(GraphPath.ManagedHosts, hostId, "agent"),
                new[] { "id" },
                null,
                ExecutionFlow.Complete
            );
            if (host == null)
            {
                throw new NotFoundException();
            }

            // The task is created for the agent's id with a fresh GUID on every call, so repeated
            // sends queue separate tasks.
            await agentTaskService.CreateAsync(host.GetId(), Guid.NewGuid().ToString(), command);

            // The request is claimed, but no result is set.
            request.SetHandlerId(Id);
        }
    }

    /// <summary>
    /// Always returns false, and callers discard the value. Any exception, including one from
    /// GetAgentId, is logged as a warning so that a heartbeat problem never fails the agent's
    /// actual action.
    /// </summary>
    private async Task<bool> UpdateAgentHeartBeatTimeAsync(ActionRequest request)
    {
        try
        {
            var id = GetAgentId(request);
            if (!string.IsNullOrEmpty(id))
            {
                await agentClientService.UpdateHeartBeatTimeAsync(id, request.Context?.Connection?.RemoteAddress);
            }
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to update agent heart beat time. Path: {request.Path}", ex);
        }

        return false;
    }

    /// <summary>
    /// Null values of any type and empty strings are both rejected as bad requests naming the
    /// parameter. All other values are returned unchanged.
    /// </summary>
    private T GetRequiredParameter<T>(ActionRequest request, string name)
    {
        T? value = request.GetParameter<T>(name);

        if (value is null)
        {
            throw new BadRequestException("Required Action Parameter " + name + " is null");
        }

        if (value is string && string.IsNullOrEmpty((string)(object)value))
        {
            throw new BadRequestException("Required Action Parameter " + name + " is empty");
        }

        return value;
    }

    /// <summary>
    /// Yields the account id only when the caller is flagged as an agent and its id matches the
    /// agent key in the path. Otherwise it returns null, so no heartbeat is written for another
    /// agent's record.
    /// </summary>
    private string? GetAgentId(ActionRequest actionRequest)
    {
        var accountId = actionRequest.Context.ExternalAccountId;
        if (
            accountId != null
            && actionRequest.Context.IsAgent
            && actionRequest.Path.LastKeyByType(agentType).IsIdEqual(accountId)
        )
        {
            return accountId;
        }

        return null;
    }
}
