/*
 * Sets the DNS client server addresses on a managed host's network adapter as one step of a forest
 * recovery job, and checks beforehand whether that setting fits the recovery plan. Execution takes
 * the addresses from the action config. When none are configured and the current workflow item
 * promotes AD from backup, it asks the recovery workflow to pick one instead. With no address at
 * all it reports a warning and returns a skipped result. Verification follows the current workflow
 * item, warns about a missing or loopback address, and runs an agent DNS server check only when
 * the address belongs to a clean-OS restore target.
 */
namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    // Resource usings.
    using Cyverex.ServiceManager.Resources;

    // Standard usings.
    using EnsureThat;
    using log4net;
    using Microsoft.Extensions.Configuration;
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    // Project usings.
    using Cyverex.ServiceManager.ForestRecovery.Contracts;
    using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.PowerShell.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
    using Cyverex.ServiceManager.Schema.Contracts.Constants;
    using Cyverex.ServiceManager.Service.Contracts;
    

    public sealed class NetworkAdapterAction : AgentAction
    {
        /// <summary>
        /// Resolves the recovery workflow from the config's workflowId; both ExecuteAsync and
        /// VerifyAsync use it to read the current workflow item.
        /// </summary>
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        public NetworkAdapterAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IRecoveryWorkflowFactory recoveryWorkflowFactory)
        : base(logger, agentTaskService, requestService)

        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<networkAdapterActionConfig>();
            // A missing config throws here, before anything is logged or reported.
            EnsureArg.IsNotNull(actionConfig);
            
            this.Logger.Info($"Starting the network adapter config action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
            
            var dnsServerAddresses = actionConfig.dnsClientServerAddresses;
            var dnsServer = actionConfig.dnsClientServerAddresses?.FirstOrDefault();
            // Auto-selection needs an empty first entry and a workflowId; without a workflowId the
            // action goes straight to the skip below.
            if (string.IsNullOrEmpty(dnsServer) && !string.IsNullOrEmpty(actionConfig.workflowId))
            {
                var workflow = await this.recoveryWorkflowFactory.GetAsync(actionConfig.workflowId)
                    .ConfigureAwait(false);
                if (workflow != null)
                {
                    var currentWorkflow = await workflow.GetCurrentItemAsync(context).ConfigureAwait(false);
                    // Only a promoteADFromBackup item triggers selection; any other method leaves
                    // dnsServer empty and ends in a skip.
                    if (currentWorkflow != null && currentWorkflow.Method == controllerRecoveryMethod.promoteADFromBackup)
                    {
                        dnsServer = await workflow.SelectDnsClientIpAsync(context).ConfigureAwait(false);

                        if (!string.IsNullOrEmpty(dnsServer))
                        {
                            // The selected address replaces the whole list, so the report and the
                            // command carry only that one address.
                            dnsServerAddresses = new[] { dnsServer };
                            this.Logger.Info($"Auto selected network adapter address: {dnsServer} Target: {currentWorkflow.Target.ControllerNetbiosName}");
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(dnsServer))
            {
                this.Logger.Info($"Network adapter config action is not configured. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
                await context.Messages.ReportWarningAsync(actionConfig.managedHost, Messages.Forest_DNSClientNotConfigured);
                    
                // Built directly rather than through AllocateResult, so it carries the action id
                // and the configured name.
                return new commonActionResult {
                    id = context.ActionId,
                    name = actionConfig.name,
                    executionResult = executionResult.skipped,
                    // Do not execute agents in idleRun.
                    idleRun = true
                };
            }

            // The address list is joined into one message and reported before the agent command is
            // sent.
            await context.Messages.ReportAsync(actionConfig.managedHost, Messages.Forest_UpdatingDNSClientAddresses,
                dnsServerAddresses.JoinValues()).ConfigureAwait(false);
                

            var command = new networkAdapterCommand {
                dnsServerIpAddresses = dnsServerAddresses
            };

            // The agent's result is returned unchanged as this action's result.
            var result = await this.ExecuteCommandAsync<agentActionResult>(context, command);
            return result;           
        }

        public override async Task<actionResult> VerifyAsync (IJobActionContext context)
        {
            try {
                var actionConfig = context.GetConfig<networkAdapterActionConfig> ();

                this.Logger.Info ($"Starting the network adapter config action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

                // A null config passes a null workflowId to the factory through the
                // null-conditional operator.
                var workflow = await this.recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId)
                    .ConfigureAwait(false);

                if (workflow is null) {
                    return context.AllocateResult<commonActionResult> (executionResult.skipped);
                }

                var workflowItem = await workflow.GetCurrentItemAsync(context)
                    .ConfigureAwait (false);

                if (workflowItem is null) {
                    return context.AllocateResult<commonActionResult> (executionResult.skipped);
                }

                // Each of these early exits returns skipped without any verification message: no
                // workflow, no current item, or a DC being removed.
                if (workflowItem.Method == controllerRecoveryMethod.removeDC) {
                    return context.AllocateResult<commonActionResult> (executionResult.skipped);
                }

                var dnsServerAddress = actionConfig.dnsClientServerAddresses?.FirstOrDefault ();

                // With no configured address, only promoteADFromBackup tries auto-selection, and a
                // failed selection raises a warning. The selected address is only logged, and no
                // agent check runs either way.
                if (string.IsNullOrEmpty (dnsServerAddress)) {
                    if (workflowItem.Method == controllerRecoveryMethod.promoteADFromBackup) {
                        dnsServerAddress = await workflow.SelectDnsClientIpAsync (context)
                            .ConfigureAwait (false);

                        if (!string.IsNullOrEmpty (dnsServerAddress)) {
                            this.Logger.Info ($"Auto selected network adapter address: {dnsServerAddress} Target: {workflowItem.Target.ControllerNetbiosName}");
                        } else {
                            await this.ReportVerificationAsync(context, severity.warning,
                                    Messages.Forest_MissingClientDnsIp).ConfigureAwait(false);
                        }
                    }

                    return context.CreateCommonVerificationResult ();
                }

                // A loopback first address raises a warning unless the current item restores to a
                // clean OS; no agent check runs in either case.
                if (dnsServerAddress == "127.0.0.1") {
                    if (workflowItem.Method != controllerRecoveryMethod.restoreToCleanOS) {
                        await this.ReportVerificationAsync (context, severity.warning,
                            Messages.Forest_LoopbackClientDnsIp).ConfigureAwait (false);
                    }

                    return context.CreateCommonVerificationResult ();
                }

                var isReplicationDnsTarget = workflow.Items.Where (a => a.Method == controllerRecoveryMethod.restoreToCleanOS)
                    .Select (a => a.GetTargetHostAddress ()?.ipAddress).Where(a=> a != null).Contains (dnsServerAddress);

                if (!isReplicationDnsTarget) {
                    return context.AllocateResult<commonActionResult> (executionResult.skipped);
                }

                // The check receives the full configured list, not just the first address that was
                // matched.
                var command = new checkDNSServerCommand {
                    dnsServerIPAddresses = actionConfig.dnsClientServerAddresses
                };

                var result = await this.ExecuteCommandAsync<agentActionResult> (context, command)
                    .ConfigureAwait (false);

                // The agent's command result is turned into verification messages before the
                // common result is built.
                await this.ReportVerificationCommandResultAsync (context, result.commandResult)
                    .ConfigureAwait (false);
                
                return context.CreateCommonVerificationResult ();
            } catch (Exception e) {
                // Any failure is recorded as a warning with the exception message and then
                // rethrown, so the caller still sees the error.
                await this.ReportVerificationAsync (context, severity.warning, e.Message).ConfigureAwait (false);

                throw;
            }
        }

        public override Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<networkAdapterActionConfig>();
            // Only the presence of the config is checked; the result is always true.
            EnsureArg.IsNotNull(actionConfig);
            
            this.Logger.Info($"Checking the network adapter configuration action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
           
            return Task.FromResult (true);
        }
    }
}
