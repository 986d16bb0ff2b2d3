/*
 * Checks Windows Update state before the workflow goes on: it fetches the current state from the
 * injected IWUService and turns a pending reboot or an update in progress into failure errors.
 * Both conditions are checked independently, so one result can carry both errors.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;

using log4net;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Actions
{
    public class CheckWindowsUpdates : AgentAction
    {
        private readonly IWUService _wuService;

        public override string Name => Resources.Actions.ActionName_CheckWindowsUpdates;

        public override AgentOp AgentOp => AgentOp.CheckWindowsUpdates;

        public override async Task<Contracts.ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            // Uses the CancellationToken inherited from AgentAction, so cancelling the action also
            // cancels the state query.
            var state = await _wuService.GetStateAsync(CancellationToken);

            var errors = new List<Core.Contracts.ExecutionError>
            {
                
            };

            // The comparison with true means only an explicit true adds an error; if neither flag
            // is true the list stays empty and the action returns success.
            if(state.IsRebootRequired == true)
            {
                errors.Add(new Core.Contracts.ExecutionError { message = Errors.WUIsRebootRequired });
            }

            if(state.IsUpdateInProgress == true)
            {
                errors.Add(new Core.Contracts.ExecutionError { message = Errors.Restore_WUIsInProgress });
            }

            if (errors.Any())
            {
                return new Contracts.ActionResult(Core.Contracts.ExecutionResult.failure) { Errors = errors.ToArray() };
            }

            return new Contracts.ActionResult(Core.Contracts.ExecutionResult.success);
        }

        public CheckWindowsUpdates(ILog log, IWUService wuService) : base(log)
        {
            _wuService = wuService;
        }
    }
}
