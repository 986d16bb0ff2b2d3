/*
 * Resolves the recovery item for the current action, connects to its target host, and reports the
 * discovered host name and address as job messages. The base class supplies the typed config to
 * both overrides. With no item or no target host name the run is idle. A null address or any
 * exception in the connection block marks the run failed without throwing. Verification runs the
 * same discovery and, unless it failed, also checks the registration and online state of the agent
 * on the item's managed target host. Problems found there are reported as verification messages.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using System.Threading.Tasks;
using Messages = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class HostDiscoveryAction : JobActionBase<hostDiscoveryActionConfig>
    {
        readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;
        readonly IRequestService requestService;

        public HostDiscoveryAction(
            ILog logger,
            IRequestService requestService,
            IRecoveryWorkflowFactory recoveryWorkflowFactory) : base(logger)
        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
            this.requestService = requestService;
        }

        protected override async Task<actionResult> SafeExecuteAsync(hostDiscoveryActionConfig actionConfig, IJobActionContext context)
        {
            logger.Info("Starting the host discovery action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            var item = await recoveryWorkflowFactory.GetItemAsync(context);
            // Returns before any message is sent, so an item without a target host name produces
            // an idle result rather than a failure.
            if (item == null || string.IsNullOrEmpty(item.Settings.targetHostName))
            {
                return context.AllocateResult<commonActionResult>(idleRun: true);
            }

            // Starts as success and is switched to failure only by the null-address branch or the
            // catch block below.
            var actionExecResult = executionResult.success;
            await context.Messages.ReportAsync(Messages.Forest_PerformingHostDiscovery, item.Settings.targetHostName);

            try
            {
                var hostAddr = await item.ConnectAsync(context);
                if (hostAddr is not null)
                {
                    // Falls back to the configured target host name when the connection returned
                    // no host name.
                    var hostName = hostAddr.hostName ?? item.Settings?.targetHostName;
                    if (string.Equals(hostName, hostAddr.ipAddress) || string.IsNullOrEmpty(hostAddr.ipAddress))
                    {
                        await context.Messages.ReportAsync(actionConfig.actionTarget, Messages.Forest_HostDiscoveryCompleted, hostAddr.hostName);
                    }
                    else
                    {
                        await context.Messages.ReportAsync(actionConfig.actionTarget, Messages.Forest_HostDiscoveryAddressesCompleted, hostAddr.hostName, hostAddr.ipAddress);
                    }
                }
                else
                {
                    // A null address counts as a failure; the message names the item by its
                    // settings name, not its target host name.
                    await context.ReportModeMessageAsync(severity.error, actionConfig.actionTarget, Messages.Forest_HostDiscoveryFailed, item.Settings.name);
                    actionExecResult = executionResult.failure;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception inside the try block becomes an error message carrying the
                // exception text plus a failure result, so the action completes instead of
                // throwing.
                await context.ReportModeMessageAsync(severity.error, actionConfig.actionTarget, Messages.Forest_HostDiscoveryFailedReason, item.Settings.name, ex.Message);
                actionExecResult = executionResult.failure;
            }

            return context.AllocateResult<commonActionResult>(
                executionResult: actionExecResult);
        }

        protected override async Task<actionResult> SafeVerifyAsync(hostDiscoveryActionConfig actionConfig, IJobActionContext context)
        {
            // Verification performs a real discovery, connecting to the host exactly as execution
            // does.
            var result = await SafeExecuteAsync(actionConfig, context);

            if (result.executionResult != executionResult.failure)
            {
                // The agent checks only add verification messages; they never change the returned
                // result.
                await VerifyTargetHostAsync(context);
            }

            return result;
        }

        private async Task VerifyTargetHostAsync(IJobActionContext context)
        {
            // The item is looked up again here; without a managed target host the agent checks are
            // skipped silently.
            var item = await recoveryWorkflowFactory.GetItemAsync(context);
            var managedHost = item?.Target?.Host;
            if (managedHost == null)
            {
                return;
            }

            // Requests only the four attributes the checks below read; a null agent skips all
            // checks.
            var agent = await requestService.TryGetAsync<agent>(
                path: GraphPath.Build(managedHost.objectPath, "agent"),
                attributes: new[]
                {
                    nameof(ServiceManager.Schema.Contracts.Models.Agents.agent.registrationStatus),
                    nameof(ServiceManager.Schema.Contracts.Models.Agents.agent.heartBeatDateTime),
                    nameof(ServiceManager.Schema.Contracts.Models.Agents.agent.lastRespondPeriod),
                    nameof(ServiceManager.Schema.Contracts.Models.Agents.agent.unrespondingTimeout)
                });
            if (agent != null)
            {
                // A non-approved registration is reported as an error but does not stop the online
                // check that follows.
                if (agent.Get<agentRegistrationStatus>(nameof(agent.registrationStatus)) != agentRegistrationStatus.approved)
                {
                    await context.ReportVerificationtAsync(string.Format(Resources.Errors.Agent_NonApproved, managedHost?.name),
                        severity.error,
                        item.Settings);
                }

                if (!Agents.Contracts.AgentExtension.IsAgentOnline(agent))
                {
                    // When a heartbeat time is recorded, the warning includes it formatted with
                    // its time zone; otherwise a generic not-responding warning is sent.
                    if (agent.IsValueSet(nameof(agent.heartBeatDateTime)))
                    {
                        await context.ReportVerificationtAsync(string.Format(Resources.Errors.Agent_NotRespondingTimestamp, managedHost?.name, agent.heartBeatDateTime.FormatWithTimeZone()),
                            severity.warning,
                            item.Settings);
                    }
                    else
                    {
                        await context.ReportVerificationtAsync(string.Format(Resources.Errors.Agent_NotResponding, managedHost?.name),
                            severity.warning,
                            item.Settings);
                    }
                }
            }
        }
    }
}
