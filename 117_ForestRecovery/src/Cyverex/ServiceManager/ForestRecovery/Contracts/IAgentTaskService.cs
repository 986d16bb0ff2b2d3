/*
 * Declares the contract for creating, finding and cancelling tasks on an agent, and for running an
 * agent command from a job action to get a typed result.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Jobs.Contracts;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IAgentTaskService
{
	Task<agentTask> CreateAsync(string agentId, string activityId, agentCommand command);

	/// <summary>
	/// The nullable return lets callers handle a task that is not found.
	/// </summary>
	Task<agentTask?> TryGetAsync(string agentId, string taskId);

	Task<taskExecutionState> CancelAsync(string agentId, string taskId, int waitTimeOut);

	/// <summary>
	/// T must derive from agentActionResult and have a parameterless constructor, so an
	/// implementation can create the result itself.
	/// </summary>
	Task<T> ExecuteCommandAsync<T>(IJobActionContext agenActionContext, agentCommand command)
		where T : agentActionResult, new();

    /// <summary>
    /// This overload also takes nullable start and execution timeouts and the managed host to use.
    /// </summary>
    Task<T> ExecuteCommandAsync<T>(IJobActionContext context, int? startTimeout, int? executionTimeout, softLink managedHost, agentCommand command)
		where T : agentActionResult, new();
}
