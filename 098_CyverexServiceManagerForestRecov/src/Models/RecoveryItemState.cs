/*
 * Progress of one recovery workflow item: its last finished stage, current execution state and
 * result, with flags derived from them.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.ForestRecovery.Contracts;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class RecoveryItemState
    {
        public IRecoveryWorkflowItem Item { get; set; }

        public recoveryStage LastCompletedStage { get; set; }

        public executionState ExecutionState { get; set; }

        public executionResult ExecutionResult { get; set; }

        public bool IsFailed => ExecutionResult == executionResult.failure;

        public bool IsCancelled => ExecutionResult == executionResult.cancelled;

        public bool IsCompleted
        {
            get
            {
                // Needs both a success or warning result and an idle state, so a success reported
                // while the item is still running does not count as completed.
                return (ExecutionResult == executionResult.success || ExecutionResult == executionResult.warning)
                    && ExecutionState == executionState.idle;
            }
        }
    }
}
