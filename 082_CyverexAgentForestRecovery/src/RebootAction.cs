/*
 * Restarts the local machine by running the Windows shutdown command through the injected
 * PowerShell engine, after reporting the machine name. The action's cancellation token is copied
 * onto the engine before the script runs, and the action returns success once the command has been
 * issued.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class RebootAction : AgentAction
    {
        private IPowerShellEngine _powerShell;

        public override AgentOp AgentOp => AgentOp.RebootAction;

        public override string Name => Resources.Actions.ActionName_RebootAction;

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            _powerShell.CancellationToken = this.CancellationToken;

            context.Report(string.Format(Resources.Messages.Action_RebootInitiated, Environment.MachineName), Severity.Informational);
            // /r restarts the machine after the /t delay of 5 seconds, which lets this method
            // return before shutdown. The script output is not inspected.
            var output = await _powerShell.InvokePSScriptAsync<string>($"shutdown /r /t 5 /d p:2:2 /c '{Resources.Messages.Action_RebootReason}'", false);

            return ActionResult.GenericSuccess;
        }

        public RebootAction(ILog log, IPowerShellEngine powerShell) : base(log)
        {
            _powerShell = powerShell;
            ShouldSave = true;
            Stop = true;
        }
    }
}
