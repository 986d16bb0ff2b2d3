/*
 * Handles the post-backup step by doing nothing: InvokeAsync returns the shared, already completed
 * success result, so the workflow moves straight on.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;

namespace Cyverex.Agent.ForestRecovery;

public class PostBackupAction : AgentAction
{
    public override string Name => Resources.Actions.ActionName_PostBackupAction;
    public override AgentOp AgentOp => AgentOp.PostBackup;

    public override Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        return ActionResult.SuccessTaskResult;
    }
}
