/*
 * Reports, with the local machine name, that a reboot has completed. It does no other work.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class RebootCompletion : AgentAction
    {
        public RebootCompletion(ILog log) : base(log)
        {
        }

        public override AgentOp AgentOp => AgentOp.RebootCompletion;

        public override string Name => Resources.Actions.ActionName_RebootCompletion;

        public override Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            context.Report(string.Format(Resources.Messages.Action_RebootCompleted, Environment.MachineName), Severity.Informational);
            // The override is synchronous, so it returns an already-completed shared task instead
            // of using async.
            return ActionResult.SuccessTaskResult;
        }
    }
}
