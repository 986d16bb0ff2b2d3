/*
 * Asks the agent to clean up metadata for removed domain controllers, combining the names listed
 * in the action config with those the recovery workflow reports as removed. The merged list is
 * deduplicated, sent in a single command, and the agent's result is returned as the action result.
 */
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class MetadataCleanupAction : AgentAction
{
    private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

    public MetadataCleanupAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService,
        IRecoveryWorkflowFactory recoveryWorkflowFactory)
        : base(logger, agentTaskService, requestService)
    {
        this.recoveryWorkflowFactory = recoveryWorkflowFactory;
    }

    public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        var actionConfig = context.GetConfig<metadataCleanupActionConfig>();

        EnsureArg.IsNotNull(actionConfig);

        // A null config list becomes empty so the merge and the log line below always have a
        // sequence.
        var dcs = actionConfig.removedControllers ?? System.Array.Empty<string>();

        var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);

        if (workflow != null)
        {
            // Distinct uses default string equality, so names that differ only in case remain
            // separate entries.
            dcs = dcs.Concat(await workflow.GetRemovedControllersAsync()).Distinct().ToArray();
        }

        Logger.Info($"Starting the metadata cleanup action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId} DCs: {string.Join(", ", dcs ?? System.Array.Empty<string>())}");

        var command = new metadataCleanupCommand
        {
            removedDCs = dcs
        };

        // The agent's result is returned as it is, without checking its outcome here.
        var commandResult = await ExecuteCommandAsync<agentActionResult>(context, command);

        return commandResult;
    }
}
