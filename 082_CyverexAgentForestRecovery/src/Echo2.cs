/*
 * Twin of Echo1 that writes its display name into EchoString2 and logs it. It leaves ShouldSave
 * unset, and its result carries the property's name.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class Echo2 : AgentAction
    {
        public override string Name => Resources.Actions.ActionName_Echo2;

        public override AgentOp AgentOp => AgentOp.Echo2;

        public override IEnumerable<string> ArgumentNames => new string[] { nameof(WorkflowContext.EchoString2) };

        public Echo2(ILog log) : base(log)
        {
        }

        public override Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            // Assumes a WorkflowContext. Any other context type yields null, and the assignment
            // below throws.
            var ctx = (parameters as WorkflowContext)!;

            ctx.EchoString2 = Name;

            _log.Info(Name);

            // Returns the string "EchoString2", the name of the property that was written.
            return Task.FromResult<ActionResult>(new ActionResult<string>(nameof(ctx.EchoString2)));
        }
    }
}
