/*
 * A baseRuleType for a group filled from contained membership rules, with a target group, note and
 * info texts with apply flags, output settings, post commands and two change thresholds.
 */
using System.Collections.Generic;
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class dynamicGroup : baseRuleType
    {
        public string NoteText { get; set; }
        public bool ApplyNote { get; set; }
        public string InfoText { get; set; }
        public bool ApplyInfo { get; set; }
        public targetObject TargetGroup { get; set; }

        /// <summary>
        /// [Contained] nests the rules under their group instead of giving them an entity set of
        /// their own.
        /// </summary>
        [Contained]
        public IEnumerable<membershipRule> MembershipRules { get; set; }
        public bool SaveChangeHistory { get; set; }
        public IEnumerable<idValuePair> OutputSettings { get; set; }
        public IEnumerable<command> PostCommands { get; set; }

        public int AddMembersThreshold { get; set; }
        public int RemoveMembersThreshold { get; set; }
    }
}
