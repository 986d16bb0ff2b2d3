/*
 * Sets the boot configuration's safeboot value to dsrepair with bcdedit, run through the injected
 * PowerShell engine. The next restart then comes up in Directory Services Repair Mode, and
 * DisableDsrm reverses this by deleting the value.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class EnableDsrm : AgentAction
    {
        private IPowerShellEngine _powerShell;

        #region AgentAction Members

        public override AgentOp AgentOp => AgentOp.EnableDsrm;

        public override string Name => Resources.Actions.ActionName_EnableDsrm;

        public EnableDsrm(
            ILog log,
            IPowerShellEngine powerShell) : base(log)
        {
            _powerShell = powerShell;
        }

        public async override Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            // The engine takes the action's cancellation token before the command runs, so a
            // cancel can reach it.
            _powerShell.CancellationToken = CancellationToken;

            // The bcdedit output is ignored, and success is returned once the call completes.
            var useless = await _powerShell.InvokePSScriptAsync<string>("bcdedit /set safeboot dsrepair");

            return ActionResult.GenericSuccess;
        }

        #endregion AgentAction Members
    }
}
