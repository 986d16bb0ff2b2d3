/*
 * Updates the credentials of one managed host during forest recovery. It reads the action's host
 * config, looks up the recovery workflow item for the running job action, and, when that item
 * carries settings and the config names a host id, passes the item's domain and forest names to
 * the host discovery service. The action reports success whether or not an update took place.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class UpdateHostConfigAction : AgentAction
    {
        private readonly IHostDiscoveryService hostDiscoveryService;
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        public UpdateHostConfigAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService,
            IRecoveryWorkflowFactory recoveryWorkflowFactory, IHostDiscoveryService hostDiscoveryService) : base(logger, agentTaskService, requestService)
        {
            this.hostDiscoveryService = hostDiscoveryService;
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<updateHostActionConfig>();
            // A missing config throws here, before any logging or workflow lookup.
            EnsureArg.IsNotNull(actionConfig);
            this.Logger.Info("Starting the update host action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            var workflow = await this.recoveryWorkflowFactory.GetItemAsync(context);

            var settings = workflow?.Settings;
            var hostId = actionConfig.managedHost?.id;

            // A null workflow or settings, or a null or empty host id, skips the update without
            // logging anything.
            if (settings != null && !string.IsNullOrEmpty(hostId))
            {
                await this.hostDiscoveryService.UpdateHostCredentialsAsync(hostId, workflow?.Settings.domainName, workflow?.Settings.forestName);
            }
            
            return context.AllocateResult<commonActionResult>(executionResult.success);
        }
    }
}
