/*
 * Releases the backup VHD held in the workflow context and deletes the installation-media
 * directory if it exists. A completion message is reported only when a VHD path was known. The VHD
 * service is closed, then disposed, and then detached from the context, in that order.
 */
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery
{
    public class CloseBackup : AgentAction, IAgentAction
    {
        public override AgentOp AgentOp => AgentOp.CloseBackup;

        public override string Name => Resources.Actions.ActionName_CloseBackup;

        public override IEnumerable<string> ArgumentNames { get; } = new[] { "BackupPath" };

        public override Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;
            var vhdService = ctx.VHD as IVhdService;
            // The path is read before Close and Dispose, because the report at the end still needs
            // it after the service is released.
            var vhdPath = vhdService?.VhdPath;
            if (vhdService != null)
            {
                vhdService.Close();
                vhdService.Dispose();
                // Clearing the reference means later actions that read ctx.VHD find no service.
                ctx.VHD = null;
            }
            if (!string.IsNullOrEmpty(ctx.InstallationMediaPath) && Directory.Exists(ctx.InstallationMediaPath))
            {
                Directory.Delete(ctx.InstallationMediaPath);
            }

            if (!string.IsNullOrEmpty(vhdPath))
            {
                // The message names BackupPath when it is set and falls back to the VHD path.
                context.Report(string.Format(Resources.Messages.Action_BackupClosed, ctx?.BackupPath ?? vhdPath), Severity.Debug);
            }

            return ActionResult.SuccessTaskResult;
        }
    }
}
