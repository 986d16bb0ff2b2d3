/*
 * Sends a parameterless completeRestoreCommand to the agent through the base AgentAction's
 * ExecuteCommandAsync. It returns the agent's result as this action's result, after logging the
 * job instance and action ids.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Action {
    public sealed class CompleteRestoreAction : AgentAction {
        public CompleteRestoreAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService) : base(logger, agentTaskService, requestService) {
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context) {
            Logger.Info("Starting the complete restore action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);
            // Nothing from the action config is read here. The command carries no fields, and the
            // context passed alongside it is all that ExecuteCommandAsync receives.
            return await ExecuteCommandAsync<agentActionResult>(context, new completeRestoreCommand());
        }
    }
}
