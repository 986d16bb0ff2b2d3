/*
 * Disables replication on the target through the agent. ExecuteAsync logs the job instance and
 * action ids, sends a disableReplicationCommand through the inherited ExecuteCommandAsync, and
 * returns the agent's result without inspecting it. No configuration is read; the isolation
 * consists solely of that one command.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class IsolateControllerAction : AgentAction
    {
        public IsolateControllerAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            Logger.Info($"Starting the disable replication action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            // The command carries no settings, so its behaviour depends only on the agent and
            // context.
            var result = await ExecuteCommandAsync<agentActionResult>(
                context,
                new disableReplicationCommand());

            return result;
        }
    }
}
