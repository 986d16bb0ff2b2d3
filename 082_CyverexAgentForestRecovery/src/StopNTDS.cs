/*
 * Stops NTDS and then ADWS through the SCM utility, after writing the configured DsrmAdminLogon
 * value to the registry. All three steps run inside the InvokeActionAsync wrapper. The action's
 * cancellation token and the operation context are set on the utility beforehand.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery
{
    public class StopNTDS : AgentAction
    {
        private readonly IScmUtilService _scmUtil;
        private readonly IRegistryService _registryService;
        private readonly RestoreConfig _config;

        public override AgentOp AgentOp => AgentOp.StopNTDS;

        public override string Name => Resources.Actions.ActionName_StopNTDS;

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            _scmUtil.CancellationToken = this.CancellationToken;
            _scmUtil.OperationContext = context;
            await InvokeActionAsync(() =>
            {
                // The registry value is written before the services stop, so if this write throws,
                // neither service is stopped.
                _registryService.SetDsrmAdminLogon((int)_config.DsrmAdminLogon);
                _scmUtil.StopService("NTDS");
                _scmUtil.StopService("ADWS");
            });

            return ActionResult.GenericSuccess;
        }

        public StopNTDS(ILog log, IScmUtilService scmUtil, IRegistryService registryService, IOptions<RestoreConfig> options) : base(log)
        {
            _scmUtil = scmUtil;
            _registryService = registryService;
            // The options value is captured once, at construction.
            _config = options.Value;
        }
    }
}
