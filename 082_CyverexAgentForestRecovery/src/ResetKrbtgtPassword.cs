/*
 * Resets the password of the domain's krbtgt account to the value in the workflow context, then
 * reports it with the domain name from the LDAP service. A null or empty KrbtgtPassword, or
 * parameters that are not a WorkflowContext, skips the reset. The message is still reported and
 * GenericSuccess returned in that case.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Security.Native;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class ResetKrbtgtPassword : AgentAction
    {
        private readonly ISecurService Secur;
        private readonly ILdapService ldapService;

        public ResetKrbtgtPassword(ILog log, ISecurService securService, ILdapService ldapService) : base(log)
        {
            Secur = securService;
            this.ldapService = ldapService;
        }

        public override string Name => Resources.Actions.ActionName_ResetKrbtgtPassword;

        public override AgentOp AgentOp => AgentOp.ResetKrbtgtPassword;

        public override IEnumerable<string> ArgumentNames => new string[]
        {
            nameof(WorkflowContext.KrbtgtPassword)
        };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var krbtgtNewPassword = (parameters as WorkflowContext)?.KrbtgtPassword;
            await InvokeActionAsync(() =>
            {
                if (!string.IsNullOrEmpty(krbtgtNewPassword))
                {
                    // The same password is applied twice in a row. Exceptions are not caught here
                    // and leave through InvokeActionAsync.
                    Secur.ResetAccountPassword("krbtgt", krbtgtNewPassword);
                    Secur.ResetAccountPassword("krbtgt", krbtgtNewPassword);
                }
            });
            context.Report(string.Format(Resources.Messages.Action_KrbtgtAccountReset, ldapService.GetDomainName()), Severity.Informational);

            return ActionResult.GenericSuccess;
        }
    }
}
