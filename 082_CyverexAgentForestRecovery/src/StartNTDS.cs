/*
 * Starts the NTDS service and then ADWS through the SCM utility, inside the InvokeActionAsync
 * wrapper. The cancellation token and operation context are set on the utility first, so both
 * start calls use them.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class StartNTDS : AgentAction
    {
        private readonly IScmUtilService _scmUtil;

        public override AgentOp AgentOp => AgentOp.StartNTDS;

        public override string Name => Resources.Actions.ActionName_StartNTDS;

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            _scmUtil.CancellationToken = this.CancellationToken;
            _scmUtil.OperationContext = context;
            await InvokeActionAsync(() =>
            {
                _scmUtil.StartService("NTDS");
                // ADWS is started only after NTDS; if starting NTDS throws, this call is never
                // reached.
                _scmUtil.StartService("ADWS");
            });

            return ActionResult.GenericSuccess;
        }

        public StartNTDS(ILog log, IScmUtilService scmUtil) : base(log)
        {
            _scmUtil = scmUtil;
        }
    }
}
