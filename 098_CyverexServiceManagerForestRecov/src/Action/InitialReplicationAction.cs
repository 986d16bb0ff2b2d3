/*
 * Waits until every other restore-to-clean-OS item in the workflow has either reached the
 * availability stage or failed or been cancelled. It then sends an initial replication command
 * naming the ready items through the AgentAction base. The workflow is found by the id in the
 * action config. The current item is never its own partner. If no partner is ready, it returns a
 * skipped, idle result without sending a command.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using System.Linq;
using System.Threading.Tasks;
using Messages = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public class InitialReplicationAction : AgentAction
    {
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;
        public InitialReplicationAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IRecoveryWorkflowFactory recoveryWorkflowFactory)
            : base(logger, agentTaskService, requestService)
        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<initialReplicationActionConfig>();
            // Only the workflow id is required; a missing config also fails this check, since the
            // null-conditional yields null.
            EnsureThat.EnsureArg.IsNotNull(actionConfig?.workflowId);

            var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);
            var currentItem = await workflow.GetCurrentItemAsync(context);
            Logger.Info("Waiting for replication partners availability stage");
            await context.Messages.ReportAsync(Resources.Messages.Forest_WaitingForReplicationPartners, severity.debug);
            var replicationPartners = new string[] { };
            while (true)
            {
                // Item states are fetched again on every pass so that progress made by the other
                // items is seen.
                var restoreItems = (await workflow.GetItemStatesAsync(null, controllerRecoveryMethod.restoreToCleanOS))
                    .Where(item => item.Item.Id != currentItem.Id)
                    .ToList();
                var failedItems = restoreItems.Where(item => item.IsCancelled || item.IsFailed).ToList();
                // A partner counts as ready only once its last completed stage has reached
                // availability without being cancelled or failing.
                var succeded = restoreItems.Where(item => !item.IsCancelled && !item.IsFailed && item.LastCompletedStage >= recoveryStage.availability).ToList();
                // The loop ends once every other item is either ready or failed. For example, with
                // 3 other items where 2 are ready and 1 failed, 2+1=3, so the wait ends with two
                // partners. An item still in progress keeps the loop going. With no other items,
                // 0=0 and the loop exits at once.
                if (succeded.Count + failedItems.Count == restoreItems.Count())
                {
                    replicationPartners = succeded.Select(a => a.Item.Settings.name).ToArray();
                    Logger.Info("Waiting for replication partners is completed. Found " + string.Join(",", replicationPartners));
                    if (failedItems.Count > 0)
                    {
                        // Failed or cancelled items are only logged; they do not fail this action.
                        Logger.Warn("Failed partners are excluded from replication process: " + string.Join(",", failedItems.Select(a => a.Item.Settings.name)));
                    }
                    break;
                }

                // Polls once a second. Cancellation of the token throws from the delay, which is
                // the only way out before all partners settle, apart from an exception.
                await Task.Delay(1000, context.CancellationToken);
            }

            if (replicationPartners.Length == 0)
            {
                Logger.Info("No replication partners found. Skipping action.");
                await context.Messages.ReportAsync(Resources.Messages.Forest_ReplicationPartnersNotFound, severity.debug);
                // Built directly rather than through AllocateResult, marking the run as skipped
                // and idle.
                return new commonActionResult
                {
                    id = context.ActionId,
                    name = actionConfig.name,
                    executionResult = executionResult.skipped,
                    idleRun = true
                };
            }

            // Partners are identified by their settings names, in the order the workflow returned
            // them.
            var initialReplicationCommand = new initialReplicationCommand
            {
                replicationPartners = replicationPartners
            };

            return await ExecuteCommandAsync<agentActionResult>(context, initialReplicationCommand);
        }
    }
}
