using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.Common.Misc
{
    /// <summary>
    /// Ids of the built-in rules. The ids themselves are not in the sources: each is declared with no value
    /// (Guid.Empty, empty lists), so no rule is taken for a built-in one until the real ids are supplied.
    /// </summary>
    public static class SharedGuids
    {
        /// <summary>
        /// The self-service web query that the admin-unit tree shows; no rule of that id is stored.
        /// </summary>
        public static readonly Guid FakeSelfServiceQuery;

        /// <summary>
        /// The entry that separates groups in a web query's list of actions.
        /// </summary>
        public static readonly Guid DelimiterId;

        /// <summary>
        /// The self-service actions.
        /// </summary>
        public static readonly IReadOnlyList<Guid> SSActionsRules = new Guid[0];

        /// <summary>
        /// The dashboard web queries.
        /// </summary>
        public static readonly IReadOnlyList<Guid> DashboardRules = new Guid[0];

        public static bool IsDashboardRule(PSQueryPolicyRule rule)
        {
            return DashboardRules.Contains(rule.RuleId);
        }
    }
}
