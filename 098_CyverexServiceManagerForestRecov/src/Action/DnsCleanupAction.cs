/*
 * Builds one dnsCleanupCommand and sends it to the agent. Controller names come from the action
 * config and from the removed controllers reported by the recovery workflow. Names of items in the
 * current item's domain that are recovered by promoting from backup or by re-promoting are added
 * to them. IP addresses come only from the config. The target host addresses of items restored to
 * a clean OS are passed separately as restoredControllers.
 */
using EnsureThat;
using log4net;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class DnsCleanupAction : AgentAction
    {
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        public DnsCleanupAction(
            ILog logger,
            IRequestService requestService,
            IAgentTaskService agentTaskService,
            IRecoveryWorkflowFactory recoveryWorkflowFactory)
            : base(logger, agentTaskService, requestService)
        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<dnsCleanupActionConfig>();

            EnsureArg.IsNotNull(actionConfig);

            Logger.Info($"Starting the DNS cleanup action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId} IPs: {string.Join(", ", actionConfig.removedAddresses ?? [])} Names: {string.Join(", ", actionConfig.removedNames ?? [])}");
           
            // A null config list becomes empty, so Concat below never receives null.
            var dcs = actionConfig.removedNames ?? [];

            var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig.workflowId);

            // Distinct removes names that appear both in the config and in the workflow, so [dc1]
            // plus [dc1, dc2] gives [dc1, dc2].
            dcs = dcs.Concat(await workflow.GetRemovedControllersAsync()).Distinct().ToArray();

            Logger.Info($"Cleanup DNS Action: {context.ActionId} Removed DC IPs: {string.Join(", ", dcs)}");

            var currentItem = await workflow.GetCurrentItemAsync(context);

            // Only items in the same domain as the current item that use one of these two methods
            // are selected, and their setting names are collected.
            var excludedDcs = (await workflow
                .GetItemStatesAsync(
                    currentItem.Settings.domainName, 
                    controllerRecoveryMethod.promoteADFromBackup, 
                    controllerRecoveryMethod.repromoteAD))
                .Select(a => a.Item.Settings.name).ToArray();

            Logger.Info($"Cleanup DNS Action: {context.ActionId} Excluded IFM DC IPs: {string.Join(", ", excludedDcs)}");

            // This append is not de-duplicated, so a name already in dcs may appear twice.
            dcs = [.. dcs, .. excludedDcs];

            // Items without a target host are filtered out first, and null addresses from
            // GetTargetHostAddress are dropped.
            var restoredControllers = workflow
                    .Items
                    .Where(a => a.Method == controllerRecoveryMethod.restoreToCleanOS && a.Target.Host != null)
                    .Select(a => a.GetTargetHostAddress())
                    .Where(a => a != null)
                    .ToArray();

            // removedIPs takes the config value as it is, which may be null, while the log line
            // above replaces null with an empty list.
            var command = new dnsCleanupCommand
            {
                removedDCs = dcs,
                removedIPs = actionConfig.removedAddresses,
                restoredControllers = restoredControllers
            };

            return await ExecuteCommandAsync<agentActionResult>(context, command);
        }
    }
}
