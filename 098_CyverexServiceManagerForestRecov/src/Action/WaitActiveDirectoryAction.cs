/*
 * Asks the agent to wait until Active Directory becomes available by sending a
 * waitActiveDirectoryAvailableCommand through the base class's command path; no action config is
 * read.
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
    public sealed class WaitActiveDirectoryAction : AgentAction
    {
        public WaitActiveDirectoryAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService) : base(logger, agentTaskService, requestService)
        {
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            this.Logger.Info("Starting the NTDS wait action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);
            
            // The agent's command result is returned as is, so the job sees whatever outcome the
            // agent reports for the wait.
            return await this.ExecuteCommandAsync<agentActionResult>(context, new waitActiveDirectoryAvailableCommand());
        }
    }
}
