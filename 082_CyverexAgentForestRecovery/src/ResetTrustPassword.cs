/*
 * Resets the trust passwords of the domains that the security service lists as trusts, looking up
 * each password by domain name in the context's TrustPasswords map. A domain without an entry is
 * only logged as a warning. A Win32Exception from one reset is reported and collected while the
 * loop continues, which yields SuccessWithWarningsActionResult. When the map is null, no trust is
 * listed or reset and the result is GenericSuccess.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Security.Native;
using log4net;
using System.ComponentModel;

namespace Cyverex.Agent.ForestRecovery
{
    public class ResetTrustPassword : AgentAction
    {
        private readonly ISecurService Secur;

        public override string Name => Resources.Actions.ActionName_ResetTrustPassword;

        public override AgentOp AgentOp => AgentOp.ResetTrustPassword;

        public override IEnumerable<string> ArgumentNames => new string[]
        {
            nameof(WorkflowContext.TrustPasswords)
        };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var trustPasswords = (parameters as WorkflowContext)!.TrustPasswords;
            var errors = new List<string>();
            await InvokeActionAsync(() =>
            {
                if (trustPasswords != null)
                {
                    _log.Debug($"Getting domain trusts");

                    // The domains to process come from GetDomainTrusts, not from the map, so map
                    // entries for domains it does not return are ignored.
                    foreach (var domainName in Secur.GetDomainTrusts())
                    {
                        _log.Debug($"Resetting trust of domain '{domainName}'");
                        // The lookup uses the dictionary's own key comparer, so a domain name must
                        // match a key under that comparer.
                        if (trustPasswords.TryGetValue(domainName, out var password))
                        {
                            try
                            {
                                Secur.ResetDomainTrust(domainName, password);
                                context.Report(String.Format(Resources.Messages.Action_TrustResetCompleted, domainName), Severity.Informational);
                            }
                            catch (Win32Exception ex)
                            {
                                _log.Error($"Unable to reset trust password of domain '{domainName}'", ex);
                                // The full exception, not only its message, is formatted into the
                                // warning.
                                var warn = string.Format(Resources.Errors.ResetTrustPassword, domainName, ex);
                                context.Report(warn, Severity.Warning);
                                errors.Add(warn);
                            }
                        }
                        else
                        {
                            _log.Warn($"Trust password not specfied for '{domainName}'");
                        }
                    }
                }
            });

            if (errors.Any())
            {
                return new SuccessWithWarningsActionResult(errors);
            }

            return ActionResult.GenericSuccess;
        }

        public ResetTrustPassword(ILog log, ISecurService securService) : base(log)
        {
            Secur = securService;
        }
    }
}
