/*
 * Starts the file replication service behind the injected IFileReplicationService, inside the
 * InvokeActionAsync wrapper, and returns GenericSuccess. The action's display name includes the
 * value of GetName, so reading Name calls into that service.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class StartReplicationService : AgentAction
    {
        private readonly IFileReplicationService replService;

        public StartReplicationService(ILog log, IFileReplicationService replService) : base(log)
        {
            this.replService = replService;
        }

        public override AgentOp AgentOp => AgentOp.StartReplicationService;

        public override string Name => String.Format(Resources.Actions.ActionName_StartReplService, replService.GetName());

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            await InvokeActionAsync(() => replService.Start());
            return ActionResult.GenericSuccess;
        }
    }
}
