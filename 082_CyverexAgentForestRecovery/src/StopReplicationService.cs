/*
 * Stops the file replication service behind the injected IFileReplicationService, inside the
 * InvokeActionAsync wrapper, and returns GenericSuccess. Its display name is formatted from what
 * GetName returns, so reading Name calls into that service.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class StopReplicationService : AgentAction
    {
        private readonly IFileReplicationService replService;

        public StopReplicationService(ILog log, IFileReplicationService replService) : base(log)
        {
            this.replService = replService;
        }

        public override AgentOp AgentOp => AgentOp.StopReplicationService;

        public override string Name => String.Format(Resources.Actions.ActionName_StopReplService, replService.GetName());

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            await InvokeActionAsync(() => replService.Stop());
            return ActionResult.GenericSuccess;
        }
    }
}
