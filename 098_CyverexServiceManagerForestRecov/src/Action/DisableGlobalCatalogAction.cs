/*
 * Sends a disableGlobalCatalogCommand to the agent and returns the agent's result unchanged.
 * Success or failure is therefore whatever ExecuteCommandAsync reports.
 */
using log4net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class DisableGlobalCatalogAction : AgentAction
    {
        public DisableGlobalCatalogAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {

        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            Logger.Info($"Starting the disable GC action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            // The command carries no fields, and this action reads no config from the context.
            var command = new disableGlobalCatalogCommand();

            var commandResult = await ExecuteCommandAsync<agentActionResult>(context, command);

            return commandResult;
        }
    }
}
