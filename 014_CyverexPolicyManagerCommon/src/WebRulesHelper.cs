using System.Linq;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Tells the rules published to the web portal (web query templates and their commands) from the others.
    /// </summary>
    public static class WebRulesHelper
    {
        public static bool IsWebRule(PolicyRule rule)
        {
            return rule != null && (rule.Type == RuleTypeHandleEnum.WebQueryTemplate || rule.Type == RuleTypeHandleEnum.WebQueryCommand);
        }

        /// <summary>
        /// A self-service action: one of the built-in self-service actions, or a rule made from one of them.
        /// </summary>
        public static bool IsSSRule(PolicyRule rule)
        {
            return rule != null && (SharedGuids.SSActionsRules.Contains(rule.RuleId) || SharedGuids.SSActionsRules.Contains(rule.SourceTemplateRuleId));
        }

        /// <summary>
        /// A self-service action that a user whose on-premises account was found may run after signing in through
        /// Microsoft 365 or Okta: the self-service actions act on that on-premises account, so every one of them.
        /// </summary>
        public static bool IsSSAllowedActionForHybridSignIn(PolicyRule rule)
        {
            return IsSSRule(rule);
        }
    }
}
