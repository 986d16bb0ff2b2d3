using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.SDK.Security;

namespace Cyverex.PolicyManager.AccessCheck
{
    public partial class ExecutionOperationContext
    {
        /// <summary>Whether the current caller's access list reaches the rule.</summary>
        public static bool CheckRuleAccessForCurrent(PolicyRule rule)
        {
            var accessList = GetExecutionOperationContext().AccessList;
            return rule != null && accessList != null && accessList.AllowExecute(rule.RuleId);
        }

        /// <summary>How the caller signed in, as the run history shows it: the identity it came with and the ones joined to it.</summary>
        public string GetSignInMethod()
        {
            var principal = AdminPrincipal;
            if (principal == null)
                return string.Empty;

            var hasAd = principal.GetWinIdentity() != null;
            var hasAad = principal.GetMs365Identity() != null;
            if (principal.AdminIdentity is OktaIdentity)
            {
                return hasAd && hasAad ? Resource.OktaWithADAndAADSignInMethod
                    : hasAd ? Resource.OktaWithADSignInMethod
                    : hasAad ? Resource.OktaWithAADSignInMethod
                    : Resource.OktaSignInMethod;
            }

            if (principal.AdminIdentity is Ms365Identity)
                return hasAd ? Resource.AadWithADSignInMethod : Resource.AadSignInMethod;

            return Resource.AdSignInMethod;
        }
    }
}
