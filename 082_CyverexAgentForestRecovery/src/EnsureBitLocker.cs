/*
 * Makes sure the BitLocker Windows feature is present by asking the BitLocker service to install
 * it if needed. The install state it gets back becomes a WindowsFeatureActionResult that carries a
 * pass or fail outcome, a reboot flag and the state name.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Cyverex.Agent.ForestRecovery
{
    public class EnsureBitLocker : AgentAction
    {
        #region Components

        /// <summary>
        /// Service that checks the feature and installs it. It receives the action's cancellation
        /// token and the operation context so it can report progress.
        /// </summary>
        private readonly IBitLockerService bitLockerService;

        #endregion Components

        #region AgentAction Members

        public override string Name => Resources.Actions.ActionName_EnsureBitLocker;

        public override AgentOp AgentOp => AgentOp.EnsureBitLocker;

        public EnsureBitLocker(
            ILog log,
            IBitLockerService bitLockerService) : base(log)
        {
            this.bitLockerService = bitLockerService;
        }

        public async override Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            WorkflowContext ctx = (parameters as WorkflowContext)!;

            // Waits for the service to finish installing, or to find the feature already there,
            // before the outcome is mapped.
            var state = await bitLockerService.EnsureFeatureAsync(CancellationToken, context);

            // Only Installed counts as success; InstallPending (a reboot finishes the install) returns
            // Failed with rebootRequired set, so callers must check that flag before treating the
            // step as an error.
            var result = state == WindowsFeatureInstallState.Installed ? ExecutionResult.success : ExecutionResult.failure;

            // With a result of Installed, the outcome is success, rebootRequired is false and
            // state is "Installed". Every other state also sends its enum name in state.
            return new WindowsFeatureActionResult(result)
            {
                rebootRequired = state == WindowsFeatureInstallState.InstallPending,
                state = state.ToString()
            };
        }

        #endregion AgentAction Members
    }
}
