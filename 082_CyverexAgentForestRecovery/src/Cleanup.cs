/*
 * Removes the installation media directory named by the workflow context as the cleanup agent
 * action, then reports completion, naming the local machine. The deletion runs through the base
 * class's InvokeActionAsync, and the report and success result follow once that call has been
 * awaited.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery
{
    public class Cleanup : AgentAction, IAgentAction
    {
        public Cleanup(ILog log) : base(log)
        {
        }

        public override string Name => Resources.Actions.ActionName_Cleanup;

        public override AgentOp AgentOp => AgentOp.Cleanup;

        /// <summary>
        /// The single argument name corresponds to the InstallationMediaPath property read from the
        /// context in InvokeAsync.
        /// </summary>
        public override IEnumerable<string> ArgumentNames => new[] { "InstallationMediaPath" };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;
            var InstallationMediaPath = ctx.InstallationMediaPath;
            await InvokeActionAsync(() =>
            {
                // A null, empty or already-absent path skips deletion, so the action still reports
                // success when nothing is left to remove.
                if (!string.IsNullOrEmpty(InstallationMediaPath) && Directory.Exists(InstallationMediaPath))
                {
                    _log.Debug($"Removing IFM directory {InstallationMediaPath}");
                    // Recursive, so the media files left in the directory go with it.
                    Directory.Delete(InstallationMediaPath, true);
                }
            });

            context.Report(string.Format(Resources.Messages.Action_CleanupCompleted, System.Environment.MachineName), Severity.Debug);
            return ActionResult.GenericSuccess;
        }
    }
}
