/*
 * Defines the serializable settings of a group membership policy rule. PSGroupPolicyRule extends
 * RetentionPolicyRule with a target group and two lists of GroupMembershipRule entries, each
 * carrying query commands and ObjectIdentity values. It also adds notification addresses, variable
 * values for the query, action and output stages, add and remove thresholds, and self-service
 * approval settings. PSFamilyGroupPolicyRule inherits all of this and adds a source extension and
 * family-group settings. Every contract here shares one explicit namespace, so peers exchanging
 * these types must use the same one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;

namespace Cyverex.PolicyManager.Common
{
    [Serializable, DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class ObjectIdentity
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// Id is kept as a string so any identifier format fits; IdFieldName and IdentType travel
        /// with it, and nothing here checks them against each other.
        /// </summary>
        [DataMember]
        public string IdFieldName { get; set; }

        [DataMember]
        public string IdentType { get; set; }
    }

    [Serializable, DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class GroupMembershipRule
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public MembershipTypenum Type { get; set; }

        /// <summary>
        /// Order is only stored; nothing in this code sorts MembershipRules or
        /// GroupScopeMembershipRules by it.
        /// </summary>
        [DataMember]
        public int Order { get; set; }

        [DataMember]
        public List<CmdLetCommand> RuleQueryCommands { get; set; }

        [DataMember]
        public List<ObjectIdentity> Objects { get; set; }
    }

    [Serializable, DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class NotificationAlertSettings
    {
        [DataMember]
        public NotificationAlertSettingsFlags Flags { get; set; }

        [DataMember]
        public string To { get; set; }

        [DataMember]
        public string Cc { get; set; }

        [DataMember]
        public string BCc { get; set; }

        [DataMember]
        public string Additional { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// Inherits every data member of PSGroupPolicyRule and RetentionPolicyRule, so a serialized
    /// instance carries all of those plus SourceExtension and FamilySettings.
    /// </summary>
    [Serializable, DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PSFamilyGroupPolicyRule : PSGroupPolicyRule, IRuleWithVars
    {
        [DataMember]
        public string SourceExtension { get; set; }

        [DataMember]
        public FamilyGroupSettings FamilySettings { get; set; }
    }

    [Serializable, DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PSGroupPolicyRule : RetentionPolicyRule, IRuleWithVars
    {
        [DataMember]
        public string TargetExtension { get; set; }

        [DataMember]
        public string Note { get; set; }

        [DataMember]
        public bool ApplyNote { get; set; }

        [DataMember]
        public string InfoText { get; set; }

        [DataMember]
        public bool ApplyInfo { get; set; }

        [DataMember]
        public ObjectIdentity TargetGroup { get; set; }

        [DataMember]
        public List<GroupMembershipRule> MembershipRules { get; set; }

        [DataMember]
        public List<GroupMembershipRule> GroupScopeMembershipRules { get; set; }

        [DataMember]
        public bool SaveChangeHistory { get; set; }

        [DataMember]
        public bool RestrictionRuleMode { get; set; }

        [DataMember]
        public bool FamilyGroupsRuleMode { get; set; }

        [DataMember]
        public NotificationAlertSettings NotificationAlert { get; set; }

        [DataMember]
        public List<CmdLetCommand> PostCommands { get; set; }

        [DataMember]
        public string FormId { get; set; }

        [DataMember]
        public List<ExtSetVal> QueryVarVals { get; set; }

        [DataMember]
        public List<ExtSetVal> ActionVarVals { get; set; }

        [DataMember]
        public List<ExtSetVal> OutputVarVals { get; set; }

        /// <summary>
        /// Both thresholds are plain ints with no range check here, so zero or negative values are
        /// stored exactly as given.
        /// </summary>
        [DataMember]
        public int AddMembersThreshold { get; set; }

        [DataMember]
        public int RemoveMembersThreshold { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        #region Group self service settings

        /// <summary>
        /// ApprovalSettings is kept even when ApprovalEnabled is false; nothing in these contracts
        /// ties the flag to the settings object.
        /// </summary>
        [DataMember]
        public bool PublishToSelfService { get; set; }

        [DataMember]
        public bool ApprovalEnabled { get; set; }

        [DataMember]
        public ApprovalSettings ApprovalSettings { get; set; }

        [DataMember]
        public RestrictionSettings RestrictionSettings { get; set; }

        [DataMember]
        public WorkItemNotificationConfig NotificationSettings { get; set; }

        #endregion
    }
}
