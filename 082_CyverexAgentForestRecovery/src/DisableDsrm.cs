/*
 * Puts the machine back on a normal boot by running bcdedit through the injected PowerShell engine
 * to delete the boot configuration's safeboot value. It undoes the safeboot dsrepair setting that
 * EnableDsrm writes. The command's output is thrown away and the action returns generic success.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class DisableDsrm : AgentAction
    {
        private IPowerShellEngine _powerShell;

        #region AgentAction Members

        public override AgentOp AgentOp => AgentOp.DisableDsrm;

        public override string Name => Resources.Actions.ActionName_DisableDsrm;

        /// <summary>
        /// Takes no workflow arguments, so nothing is read from the workflow context.
        /// </summary>
        public override IEnumerable<string> ArgumentNames => new string[0];

        public DisableDsrm(
            ILog log,
            IPowerShellEngine powerShell) : base(log)
        {
            _powerShell = powerShell;
        }

        public async override Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            // The action's cancellation token is handed to the shared engine before the script
            // starts, so cancelling the action can reach this call.
            _powerShell.CancellationToken = CancellationToken;

            var useless = await _powerShell.InvokePSScriptAsync<string>("bcdedit /deletevalue safeboot");

            return ActionResult.GenericSuccess;
        }

        #endregion AgentAction Members
    }
}
