/*
 * Restarts NTDS and then ADWS through the RestartServices loop, after first writing the configured
 * DsrmAdminLogon value to the registry. That write runs outside the InvokeActionAsync wrapper and
 * before any service is stopped.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery
{
    public class RestartNTDS : RestartServices
    {
        private readonly IRegistryService _registryService;
        private readonly RestoreConfig _config;

        public override AgentOp AgentOp => AgentOp.RestartNTDS;

        public override string Name => Resources.Actions.ActionName_RestartNTDS;

        public override string[] Services => new string[] { "NTDS", "ADWS" };

        public RestartNTDS(ILog log,
            IScmUtilService scmUtil,
            IRegistryService registryService,
            IOptions<RestoreConfig> options) : base(log, scmUtil)
        {
            _registryService = registryService;
            // Options are read once here, so the value used is the one present when the action was
            // constructed.
            _config = options.Value;
        }

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            _registryService.SetDsrmAdminLogon((int)_config.DsrmAdminLogon);
            var res = await base.InvokeAsync(parameters, context);

            return res;
        }
    }
}
