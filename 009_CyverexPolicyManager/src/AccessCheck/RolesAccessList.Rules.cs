using System;

namespace Cyverex.PolicyManager.AccessCheck
{
    public partial class RolesAccessList
    {
        /// <summary>Whether the caller's roles reach the rule (run it, or read its history as an operator).</summary>
        public bool AllowExecute(Guid ruleId)
        {
            return AllowedRules != null && AllowedRules.Contains(ruleId);
        }

        /// <summary>Whether an auditor among the caller's roles may read the rule's history: the rules the roles reach.</summary>
        public bool IsAuditor(Guid ruleId)
        {
            return AllowExecute(ruleId);
        }
    }
}
