/*
 * Sets the local computer's physical DNS host name to a name from the workflow context, keeping
 * only the part before the first dot. ComputerName is preferred over DCName, and when both are
 * null the name is empty. No call is made when the target already equals Environment.MachineName,
 * compared case-insensitively. A failed native call throws Win32Exception only when a non-zero
 * last error is present.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts.Native;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Cyverex.Agent.ForestRecovery
{
    public class RenameComputer : AgentAction
    {
        IKernel32Api kernel32Api = null!;

        public override AgentOp AgentOp => AgentOp.RenameComputer;

        public override string Name => Resources.Actions.ActionName_RenameComputer;

        public override IEnumerable<string> ArgumentNames => new[] { nameof(WorkflowContext.ComputerName), nameof(WorkflowContext.DCName) };

        public override Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;
            var newComputerName = ctx!.ComputerName ?? ctx.DCName ?? "";
            // For example, "dc01.corp.local" splits into three parts and becomes "dc01". A name
            // without dots is kept as it is.
            var dotPos = newComputerName.Split('.');
            if (dotPos.Length > 1)
            {
                newComputerName = dotPos[0];
            }

            if (!newComputerName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                this._log.Info($"Set new ComputerName '{newComputerName}'");
                if (!kernel32Api.SetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, newComputerName))
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err != 0)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                // This is reported only when a rename was attempted and no exception was thrown.
                context.Report(string.Format(Resources.Messages.Action_ComputerRenamed, newComputerName), Severity.Informational);
            }
            return ActionResult.SuccessTaskResult;
        }

        public RenameComputer(ILog log, IKernel32Api kernel32Api) : base(log)
        {
            this.kernel32Api = kernel32Api;
        }
    }
}
