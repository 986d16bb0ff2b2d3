/*
 * A baseRuleType for a restricted group: contained scope and membership rules, history, output and
 * post command options, change thresholds, self-service and approval switches with their settings,
 * restriction settings and notification rules.
 */
using System.Collections.Generic;
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class restrictedGroup : baseRuleType
    {
        /// <summary>
        /// Both rule lists use the abstract membershipRule, so entries can be any of its subtypes.
        /// </summary>
        [Contained]
        public IEnumerable<membershipRule> GroupScopeRules { get; set; }

        [Contained]
        public IEnumerable<membershipRule> MembershipRules { get; set; }
        public bool SaveChangeHistory { get; set; }
        public IEnumerable<idValuePair> OutputSettings { get; set; }
        public IEnumerable<command> PostCommands { get; set; }

        public int AddMembersThreshold { get; set; }
        public int RemoveMembersThreshold { get; set; }

        public bool Deactivated { get; set; }
        public bool PublishToSelfService { get; set; }
        public bool ApprovalEnabled { get; set; }

        public approvalSettings ApprovalSettings { get; set; }
        public restrictionSettings RestrictionSettings { get; set; }

        public IEnumerable<notificationRule> NotificationRules { get; set; }
    }
}
