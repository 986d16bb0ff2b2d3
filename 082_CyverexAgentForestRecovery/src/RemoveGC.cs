/*
 * Turns off the global catalog role on the local domain controller if it is enabled. InvokeAsync
 * runs Invoke inside the base InvokeActionAsync wrapper. Invoke reads the value from GetDsaDn,
 * checks IsGC on it, and calls ResetGC only when that check is true. The disabled message is
 * reported either way.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class RemoveGC : AgentAction
    {
        private ILdapService ldapService;

        public override string Name => Resources.Actions.ActionName_RemoveGC;

        public override AgentOp AgentOp => AgentOp.RemoveGC;

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            await InvokeActionAsync(() => Invoke());
            context.Report(string.Format(Resources.Messages.Action_GlobalCatalogDisabled, Environment.MachineName), Severity.Informational);
            return ActionResult.GenericSuccess;
        }

        public void Invoke()
        {
            var dsaDn = ldapService.GetDsaDn();
            // When the role is already off, Invoke only logs, so running the action again makes no
            // further ResetGC call.
            if (ldapService.IsGC(dsaDn))
            {
                _log.Info($"Disabling GC");
                ldapService.ResetGC(dsaDn, true);
                return;
            }
            _log.Debug($"GC is not enabled");
        }

        public RemoveGC(ILog log, ILdapService ldapService) : base(log)
        {
            this.ldapService = ldapService;
        }
    }
}
