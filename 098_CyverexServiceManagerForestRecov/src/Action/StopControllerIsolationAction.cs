/*
 * Sends the agent an enable-replication command for the current job action and returns the agent's
 * result unchanged. No action config is read.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class StopControllerIsolationAction : AgentAction
{
    public StopControllerIsolationAction(ILog logger, IRequestService requestService,
        IAgentTaskService agentTaskService)
        : base(logger, agentTaskService, requestService)
    {
    }

    public override async Task<ServiceManager.Schema.Contracts.Models.Jobs.actionResult> ExecuteAsync(IJobActionContext context)
    {
        Logger.Info(
            $"Starting the enable replication action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        var command = new enableReplicationCommand();

        // The command carries no parameters, so the outcome depends on what the agent reports.
        return await ExecuteCommandAsync<agentActionResult>(context, command);
    }
}
