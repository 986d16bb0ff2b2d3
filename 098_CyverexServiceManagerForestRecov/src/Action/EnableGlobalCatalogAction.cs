/*
 * Sends the agent an enable-global-catalog command for the current job action and returns the
 * agent's result unchanged. The job instance id and action id are logged first.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class EnableGlobalCatalogAction : AgentAction
{
    public EnableGlobalCatalogAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService) :
        base(logger, agentTaskService, requestService)
    {
    }

    public override async Task<ServiceManager.Schema.Contracts.Models.Jobs.actionResult> ExecuteAsync(IJobActionContext context)
    {
        Logger.Info(
            $"Starting the enable GC action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        var command = new enableGlobalCatalogCommand();

        // No action config is read, and the command is sent without parameters.
        return await ExecuteCommandAsync<agentActionResult>(context, command);
    }
}
