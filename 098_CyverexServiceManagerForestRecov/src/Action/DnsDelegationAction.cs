/*
 * Runs a forest-recovery job step that sends the agent a command to update DNS zone delegations.
 * ExecuteAsync loads the action config and its recovery workflow. It gathers the target addresses
 * of workflow items that end up hosting DNS, logs them with any custom delegations, and hands both
 * to the agent. CheckExecuteConditionsAsync reads the same config and workflow to decide whether
 * the step applies to the current workflow item. Both methods reach the workflow through the
 * injected factory.
 */
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

using EnsureThat;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class DnsDelegationAction : AgentAction
    {
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        public DnsDelegationAction(ILog logger, IRequestService requestService,
            IAgentTaskService agentTaskService,
            IRecoveryWorkflowFactory recoveryWorkflowFactory)
        : base(logger, agentTaskService, requestService)
        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var config = context.GetConfig<dnsDelegationActionConfig>();
            EnsureArg.IsNotNull(config);

            Logger.Info($"Starting the DNS delegation zones configuration action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            var workflow = await recoveryWorkflowFactory.GetAsync(config?.workflowId);

            // Clean-OS restores always qualify. Restore-from-backup, promote-from-backup and
            // promote items qualify only when their installDnsServer setting is true, and a
            // missing setting counts as false. Items whose target host address is null are
            // dropped, so the array may be empty.
            var hostAddressArr = workflow.Items.Where(a => a.Method == controllerRecoveryMethod.restoreToCleanOS ||
                (a.Method == controllerRecoveryMethod.restoreFromBackup && a.Settings.Get<bool>(nameof(installADFRDCSettings.installDnsServer), false)) || 
                (a.Method == controllerRecoveryMethod.promoteADFromBackup && a.Settings.Get<bool>(nameof(installADFRDCSettings.installDnsServer), false)) ||
                (a.Method == controllerRecoveryMethod.promoteAD && a.Settings.Get<bool>(nameof(installADFRDCSettings.installDnsServer), false)))
                .Select(a => a.GetTargetHostAddress()).Where(a => a != null)?.ToArray();

            // This block only logs; an empty array simply skips the loop.
            if (hostAddressArr != null && hostAddressArr.Any())
            {
                foreach (var host in hostAddressArr)
                {
                    Logger.Info($"Configured DNS server: {host.hostName} {host.ipAddress}");
                }
            }

            if (config?.customDnsZoneDelegations?.Any() == true)
            {
                foreach (var zoneDelegation in config?.customDnsZoneDelegations)
                {
                    Logger.Info($"Custom delegation zone: {zoneDelegation.childZoneName} Parent: {zoneDelegation.zoneName} Server: {zoneDelegation.nameServer} IP: {zoneDelegation.ipAddress}");
                }
            }

            // Custom delegations stay null when the config has none. Restored servers are passed
            // even when the array is empty.
            var command = new updateDnsDelegationCommand()
            {
                zoneDelegations = config?.customDnsZoneDelegations,
                restoredDnsServers = hostAddressArr,
            };

            return await ExecuteCommandAsync<agentActionResult>(context, command);
        }

        public override async Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
        {
            var config = context.GetConfig<dnsDelegationActionConfig>();
            EnsureArg.IsNotNull(config);

            Logger.Info($"Checking the DNS delegation zones configuration action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            var workflow = await recoveryWorkflowFactory.GetAsync(config?.workflowId);
            // A missing workflow or current item makes the condition false, so the action is not
            // treated as runnable.
            if (workflow == null)
                return false;

            var item = await workflow.GetCurrentItemAsync(context);
            if (item == null)
                return false;

            if (!item.IsDnsServer)
            {
                // With no custom delegations the severity is informational and nothing is
                // reported. A warning naming the item is sent only when delegations were
                // configured but this item will not host DNS.
                var messageSeverity = config?.customDnsZoneDelegations?.Any() == true ? severity.warning : severity.informational;
                if (messageSeverity == severity.warning)
                {
                    await context.ReportModeMessageAsync(messageSeverity, item.Settings,
                        Messages.Forest_ActionDisabledNoDnsDelegation,
                        item.Settings.name);
                }
            }
            // True only when the current item is a DNS server, whether or not a message was
            // reported.
            return item.IsDnsServer;
        }
    }
}
