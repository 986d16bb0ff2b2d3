/*
 * Configures DNS forwarders on the controller being recovered by building one set of forwarder
 * addresses and sending it to the agent in a single update command. ExecuteAsync can add target
 * host addresses of succeeded clean-OS restores in the forest, then adds the configured custom
 * forwarders once CheckAndGetForwardersAsync has removed any that match the current item's own
 * address. CheckExecuteConditionsAsync runs the action only for items that are DNS servers.
 * VerifyAsync repeats the custom-forwarder filtering so its warnings appear without contacting the
 * agent. Each entry point resolves the workflow again from the config's workflow id.
 */
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class DnsForwardersAction : AgentAction
{
    /// <summary>
    /// Resolves a workflow from the configured workflow id; each method asks it again, so no
    /// workflow state is kept between calls.
    /// </summary>
    private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

    public DnsForwardersAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService,
        IRecoveryWorkflowFactory recoveryWorkflowFactory)
        : base(logger, agentTaskService, requestService)
    {
        this.recoveryWorkflowFactory = recoveryWorkflowFactory;
    }

    public override async Task<ServiceManager.Schema.Contracts.Models.Jobs.actionResult> ExecuteAsync(IJobActionContext context)
    {
        var actionConfig = context.GetConfig<dnsForwardersActionConfig>();
        EnsureArg.IsNotNull(actionConfig);

        Logger.Info(
            $"Starting the DNS forwarders configuration action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);
        var currentItem = await workflow.GetCurrentItemAsync(context);

        // A set keeps an address that comes from both auto selection and the custom list from
        // being sent twice.
        var forwarders = new HashSet<string>();
        if (actionConfig.dnsForwardersAutoSelection && !currentItem.IsRootDomain)
        {
            if (currentItem.Method is controllerRecoveryMethod.restoreFromBackup
                || currentItem.Method is controllerRecoveryMethod.restoreToCleanOS)
            {
                var items = await workflow.GetSucceededItemsAsync(workflow.Forest.Name,
                    new[] { controllerRecoveryMethod.restoreToCleanOS });

                if (items is not null && items.Any())
                {
                    // Items without an item or without a target address give null and are dropped
                    // here; empty strings stay until the later filter.
                    var addresses = items.Select(a => a.Item?.GetTargetHostAddress()?.ipAddress).Where(a => a is not null);
                    forwarders.UnionWith(addresses);
                }
            }
        }

        var additional = await CheckAndGetForwardersAsync(context, actionConfig, currentItem);
        if (additional is not null && additional.Any())
        {
            forwarders.UnionWith(additional);
        }

        // Removes empty or null entries, which either source can still hold.
        forwarders = forwarders.Where(f => !string.IsNullOrEmpty(f)).ToHashSet();

        // When nothing is left to set, the agent is not contacted and the action reports success.
        if (!forwarders.Any())
        {
            return context.AllocateResult<commonActionResult>(executionResult.success);
        }

        await context.Messages.ReportAsync(Messages.Forest_SetDnsForwarders, string.Join(", ", forwarders));
        var command = new updateDnsForwardersCommand { dnsForwarders = forwarders?.ToArray() };
        var result = await ExecuteCommandAsync<agentActionResult>(context, command);
        if (result.executionResult == executionResult.failure)
        {
            result.executionResult = executionResult.failure;
        }

        return result;
    }

    /// <summary>
    /// Returns true only for a current item that is a DNS server, and false when the workflow or
    /// current item is missing. A non-DNS-server item that has custom forwarders configured also
    /// gets a warning before false is returned.
    /// </summary>
    public override async Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
    {
        var actionConfig = context.GetConfig<dnsForwardersActionConfig>();
        EnsureArg.IsNotNull(actionConfig);

        Logger.Info(
            $"Checking the DNS forwarders configuration action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);
        if (workflow is null)
        {
            return false;
        }

        var item = await workflow.GetCurrentItemAsync(context);
        if (item is null)
        {
            return false;
        }

        if (!item.IsDnsServer && (actionConfig.customDnsForwarders is not null) &&
            actionConfig.customDnsForwarders.Any())
        {
            await context.ReportModeMessageAsync(severity.warning,
                item.Settings,
                Messages.Forest_ActionDisabledNoDnsForwarders,
                item.Settings.name);

            return false;
        }

        return item.IsDnsServer;
    }

    /// <summary>
    /// Makes no agent call: it only reruns the custom-forwarder filtering so its warnings are
    /// reported, then returns a common verification result. Any exception is reported as critical
    /// and rethrown.
    /// </summary>
    public override async Task<ServiceManager.Schema.Contracts.Models.Jobs.actionResult> VerifyAsync(IJobActionContext context)
    {
        try
        {
            var actionConfig = context.GetConfig<dnsForwardersActionConfig>();
            Logger.Info(
                $"Starting the DNS forwarders verificationon. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);
            var item = await workflow.GetCurrentItemAsync(context);
            await CheckAndGetForwardersAsync(context, actionConfig, item);
            return context.CreateCommonVerificationResult();
        }
        catch (Exception e)
        {
            await ReportVerificationAsync(context, severity.critical, e.Message);
            throw;
        }
    }

    private async Task<string[]> CheckAndGetForwardersAsync(IJobActionContext context,
        dnsForwardersActionConfig actionConfig, IRecoveryWorkflowItem workflowItem)
    {
        var customForwarders = actionConfig.customDnsForwarders;
        if (customForwarders is not null && customForwarders.Any())
        {
            var address = workflowItem.GetTargetHostAddress();
            if (address != null)
            {
                var selfForwarders = customForwarders
                    .Where(a => a.Is(address.ipAddress) || a.Is(address.ipAddress))
                    .Distinct()
                    ?.ToArray();

                if (selfForwarders is not null && selfForwarders.Any())
                {
                    await context.ReportModeMessageAsync(severity.warning,
                        workflowItem.Settings,
                        Messages.Forest_DnsForwardersIgnored,
                        PropName.JoinValues(selfForwarders));

                    customForwarders = customForwarders.Except(selfForwarders).ToArray();
                }
            }
        }

        return customForwarders;
    }
}
