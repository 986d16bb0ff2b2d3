/*
 * Makes this domain controller a global catalog through the LDAP service and then reports success
 * for this machine. The synchronous Invoke does the LDAP work and runs inside the base class's
 * InvokeActionAsync.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class EnableGC : AgentAction
    {
        #region AgentAction Members

        /// <summary>
        /// LDAP service supplied by the constructor and used for every directory read and write in
        /// Invoke.
        /// </summary>
        private ILdapService ldapService;

        public override string Name => Resources.Actions.ActionName_EnableGC;

        public override AgentOp AgentOp => AgentOp.EnableGC;

        public override async Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            await InvokeActionAsync(() =>
            {
                Invoke();
            });

            // Reported whether Invoke changed the setting or found it already on.
            context.Report(string.Format(Messages.Action_GlobalCatalogEnabled, Environment.MachineName), Severity.Success);

            return ActionResult.GenericSuccess;
        }

        public void Invoke()
        {
            // The DSA distinguished name is looked up first, because both the check and the write
            // are aimed at this object.
            var dsaDn = ldapService.GetDsaDn();

            // Writes only when the flag is off, so running the action again makes no change.
            if (!ldapService.IsGC(dsaDn: dsaDn))
            {
                _log.Info("Enabling GC");
                // Passes enableRepl true along with the global catalog flag.
                ldapService.SetGC(dsaDn, enableRepl: true);
            }
            else
            {
                _log.Debug("GC is already enabled");
            }
        }

        #endregion AgentAction Members

        public EnableGC(ILog log, ILdapService ldapService) : base(log)
        {
            this.ldapService = ldapService;
        }
    }
}
