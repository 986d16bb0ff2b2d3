/*
 * Holds a job action until a forest recovery workflow reaches the stage set in the action config.
 * It loads the workflow named in the config and reads its current item once. Only when that item
 * promotes a domain controller and the awaited stage is availability does it poll, once a second,
 * the states of the domain's restore items. It throws if all of them failed, and otherwise returns
 * success once they have all settled or right away.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class WaitStageAction : AgentAction
    {
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        public WaitStageAction(ILog logger, IRecoveryWorkflowFactory recoveryWorkflowFactory, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<waitRecoveryStageActionConfig>();
            // Checks the workflow id; the null-conditional also makes a missing config fail here
            // and not at a later dereference.
            EnsureArg.IsNotNull(actionConfig?.workflowId);

            Logger.Info($"Waiting for recovery stage {actionConfig.awaitedStage}. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId} Host: {actionConfig.managedHost?.objectName}");

            var workflow = await this.recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);
            var item = await workflow.GetCurrentItemAsync(context);

            // The item is read once, before the loop, so its method alone decides whether any
            // polling happens; other methods return the result at once.
            while (item.Method == controllerRecoveryMethod.promoteADFromBackup || item.Method == controllerRecoveryMethod.promoteAD)
            {
                if (actionConfig.awaitedStage == recoveryStage.availability)
                {
                    // Only items of the same domain restored to a clean OS or from backup are
                    // counted.
                    var states = await workflow.GetItemStatesAsync(item.Settings.domainName, controllerRecoveryMethod.restoreToCleanOS, controllerRecoveryMethod.restoreFromBackup);

                    var errors = new List<RecoveryItemState>();
                    var successful = new List<RecoveryItemState>();

                    foreach (var state in states)
                    {
                        if (state.ExecutionResult == executionResult.failure || state.ExecutionResult == executionResult.failure)
                        {
                            errors.Add(state);
                        }
                        else if (state.LastCompletedStage >= actionConfig.awaitedStage)
                        {
                            successful.Add(state);
                        }
                    }

                    // Fails when every counted item failed; an empty state list also meets this
                    // test (0 == 0) and throws.
                    if (errors.Count == states.Count()) throw new UnavailableException(string.Format(Errors.Forest_NoReplicationSources, item.Settings.name));

                    // The wait ends once each item has failed or reached the stage. For example,
                    // three items with one failed and two past the stage gives 1 + 2 = 3, so it
                    // ends; with one still running it is 2 of 3 and polling goes on.
                    if (errors.Count + successful.Count == states.Count())
                    {
                        Logger.Info($"Stage {actionConfig.awaitedStage} is completed");
                        break;
                    }
                }
                else
                {
                    break;
                }

                // Cancelling the job's token ends the delay with a cancellation exception, so the
                // loop does not keep polling.
                await Task.Delay(1000, context.CancellationToken);
            }

            // Every path that does not throw returns success with idleRun set.
            return new commonActionResult
            {
                id = context.ActionId,
                executionResult = executionResult.success,
                idleRun = true,
                name = context.Name
            };
        }
    }
}
