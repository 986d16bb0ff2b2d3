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
        /// The built-in self-service admin unit ("My Profile &amp; Password"), which the API and the portal add for
        /// callers with self-service access; no unit of that id is stored.
        /// </summary>
        public static readonly Guid PredefinedAdminUnitMyProfileAndPassword;

        /// <summary>
        /// Built-in web queries whose result grids hide some columns (service adoption, licence optimisation,
        /// Office 365 active and deleted users, security, distribution and Office 365 groups).
        /// </summary>
        public static readonly Guid ServiceAdoptionRuleId;
        public static readonly Guid LicenseOptimizationRuleId;
        public static readonly Guid WebQueryOffice365ActiveUsersRuleId;
        public static readonly Guid WebQueryOffice365RecycleBinUsersRuleId;
        public static readonly Guid WebQueryGroupsSecurityRuleId;
        public static readonly Guid WebQueryGroupsDistributionRuleId;
        public static readonly Guid WebQueryGroupsOfficeRuleId;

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
