using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using System.Threading;

namespace Cyverex.Agent.ForestRecovery.Client.Contracts;

/// <summary>
/// Defines object used to communicate with remote endpoint
/// allowing agent to poll commands and post results.
/// </summary>
public interface ICommunicationChannel
{
    /// <summary>
    /// Get command instance.
    /// </summary>
    /// <returns></returns>
    Task<Command?> GetCommandAsync(int longPollInterval = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Start command - report command as started.
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    Task StartCommandAsync(IWorkflowContext context);

    /// <summary>
    /// Complete command and upload results.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="results"></param>
    /// <returns></returns>
    Task CompleteCommandAsync(IWorkflowContext context, IEnumerable<ActionResult> results);

    /// <summary>
    /// Fail command capturing exception.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="ex"></param>
    /// <returns></returns>
    Task FailCommandAsync(IWorkflowContext context, Exception ex);

    /// <summary>
    /// Get command state.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="except">Wait for the state change.</param>
    /// <param name="longPollInterval">Long poll interval.</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<Common.Contracts.OperationState> GetCommandStateAsync(IWorkflowContext context, Common.Contracts.OperationState? except = null, int longPollInterval = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Report message to the operation.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="message"></param>
    /// <param name="severity"></param>
    /// <returns></returns>
    Task ReportMessageAsync(IWorkflowContext context, string message, Common.Contracts.Severity severity = Common.Contracts.Severity.Informational);

    /// <summary>
    /// Resolve internal system names.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    Task<string[]> ResolveDnsAsync(string name, ipAddressType type);

    /// <summary>
    /// Update agent details.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<AgentSettings> UpdateAgentDetailsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stop agent.
    /// </summary>
    /// <param name="taskId"></param>
    /// <param name="reason">Reason.</param>
    /// <returns></returns>
    Task StopAgentAsync(string taskId, string reason);
}
