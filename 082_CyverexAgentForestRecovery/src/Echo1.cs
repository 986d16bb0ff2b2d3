/*
 * Test action that writes its own localized display name into the workflow context's EchoString1
 * and logs it. The result names that property rather than carrying its value.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class Echo1 : AgentAction
    {
        #region AgentAction Members

        public override string Name => Resources.Actions.ActionName_Echo1;

        public override AgentOp AgentOp => AgentOp.Echo1;

        /// <summary>
        /// Declares EchoString1 as the workflow field this action deals with.
        /// </summary>
        public override IEnumerable<string> ArgumentNames => new string[] { nameof(WorkflowContext.EchoString1) };

        public Echo1(ILog log) : base(log)
        {
            // ShouldSave is set here but not in Echo2, which is otherwise the same.
            ShouldSave = true;
        }

        public override Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            // The null-forgiving cast assumes the context is a WorkflowContext. Any other type
            // gives null, and the next line throws.
            var ctx = (parameters as WorkflowContext)!;

            ctx.EchoString1 = Name;

            _log.Info(Name);

            // The result holds the property name "EchoString1", not the echoed text.
            return Task.FromResult<ActionResult>(new ActionResult<string>(nameof(ctx.EchoString1)));
        }

        #endregion AgentAction Members
    }
}
