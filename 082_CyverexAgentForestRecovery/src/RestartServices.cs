/*
 * Base class for actions that restart a fixed list of Windows services, given by each subclass's
 * Services property. InvokeAsync hands the action's cancellation token and the operation context
 * to the SCM utility. Then, inside InvokeActionAsync, it stops and immediately starts each service
 * in array order, reporting before each step.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using System.Security.AccessControl;

namespace Cyverex.Agent.ForestRecovery
{
    public abstract class RestartServices : AgentAction
    {
        private readonly IScmUtilService _scmUtil;

        public abstract string[] Services { get; }

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            _scmUtil.CancellationToken = this.CancellationToken;
            _scmUtil.OperationContext = context;

            await InvokeActionAsync(() =>
            {
                // Each service is fully restarted before the next one is touched. An exception
                // ends the loop, so later services in the array are not restarted.
                foreach (var serviceName in this.Services)
                {
                    context.Report(string.Format(Resources.Messages.Action_StopService, serviceName), Severity.Informational);
                    _scmUtil.StopService(serviceName);

                    context.Report(string.Format(Resources.Messages.Action_StartService, serviceName), Severity.Informational);
                    _scmUtil.StartService(serviceName);
                }
            });

            return ActionResult.GenericSuccess;
        }

        public RestartServices(ILog log, IScmUtilService scmUtil) : base(log)
        {
            _scmUtil = scmUtil;
        }
    }
}
