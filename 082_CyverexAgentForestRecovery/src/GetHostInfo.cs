/*
 * Gathers information about the host machine from the host service, reports completion for this
 * machine, and returns the data wrapped in a HostInfoActionResult.
 */
using System;
using System.Collections.Generic;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    /// <summary>
    /// Sends info about host machine
    /// </summary>
    public class GetHostInfo : AgentAction
    {
        /// <summary>
        /// Host service from the constructor. It is the only source of the returned data.
        /// </summary>
        private readonly IHostService hostService;

        public GetHostInfo(
            ILog logger,
            IHostService hostService
            ) : base(logger)
        {
            this.hostService = hostService;
        }

        #region AgentAction Members

        /// <summary>
        /// Needs no workflow arguments.
        /// </summary>
        public override IEnumerable<string> ArgumentNames => Array.Empty<string>();

        public override AgentOp AgentOp => AgentOp.GetHostInfo;

        public override string Name => Resources.Actions.ActionName_HostInfo;

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            // The success report comes only after this call returns.
            var info = await hostService.GetInfoAsync();

            context.Report(string.Format(Messages.Action_HostInfoCompleted, Environment.MachineName), Severity.Success);

            // The host service's data is passed on unchanged as the result payload.
            return new Contracts.HostInfoActionResult() { HostInfo = info };
        }

        #endregion AgentAction Members
    }
}
