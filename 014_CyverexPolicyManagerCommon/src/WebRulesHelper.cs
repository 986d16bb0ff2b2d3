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
    }
}
