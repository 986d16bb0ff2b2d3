/*
 * Marks SYSVOL replication as authoritative or non-authoritative according to the workflow flag,
 * then returns a completed success task. The service calls run synchronously on the caller's
 * thread.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using w32 = Cyverex.Agent.ForestRecovery.Resources;

namespace Cyverex.Agent.ForestRecovery
{
    public class AuthoritativeSysvol : AgentAction
    {
        private readonly IFileReplicationService fileReplicationService;

        public AuthoritativeSysvol(ILog log, IFileReplicationService fileReplicationService) : base(log)
        {
            this.fileReplicationService = fileReplicationService;
        }

        public override AgentOp AgentOp => AgentOp.AuthoritativeSysvol;

        public override IEnumerable<string> ArgumentNames => new[] { nameof(WorkflowContext.IsSysvolAuthoritative) };

        public override string Name => w32.Actions.ActionName_AuthoritativeSysvol;

        public override Task<ActionResult> InvokeAsync(IWorkflowContext parameters, Common.Contracts.IOperationContext context)
        {
            var c = parameters as WorkflowContext;
            // A context that is not a WorkflowContext, or a flag left null, reads as false and
            // takes the non-authoritative branch.
            var authSysvol = c?.IsSysvolAuthoritative;
            if (authSysvol.GetValueOrDefault())
            {
                _log.Info("Performing authoritative SysVol restore");
                // The method is not async, so an exception from either service call is thrown
                // directly by InvokeAsync rather than through the returned task.
                fileReplicationService.MakeAuthoritative();
            }
            else
            {
                _log.Info("Performing non-authoritative SysVol restore");
                fileReplicationService.MakeNonAuthoritative();
            }

            return ActionResult.SuccessTaskResult;
        }
    }
}
