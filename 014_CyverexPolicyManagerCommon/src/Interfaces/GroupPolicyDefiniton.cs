/*
 * Serializable data-contract enumerations for group scope, handling of non-eligible members,
 * ownership, membership expiration, join and depart restrictions, team privacy and processing of
 * existing groups. No member has an explicit value, so each is numbered by its position from 0.
 * EnumMember without a Value serializes the member name. As a result, renaming a member changes
 * the serialized form, while reordering changes stored numbers.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Interfaces
{
    #region EnumSimle
    /// <summary>
    /// Like every enum here except NonEligibleMemberAction, this one fixes its contract namespace
    /// and name independently of the C# type.
    /// </summary>
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "GroupScopes")]
    [Serializable]
    public enum GroupScopes
    {
        [EnumMember]
        Universal,
        [EnumMember]
        Global,
        [EnumMember]
        DomainLocal
    }

    /// <summary>
    /// It has no explicit contract namespace or name, so its contract name is derived from the C#
    /// type and namespace and follows any rename.
    /// </summary>
    [DataContract]
    [Serializable]
    public enum NonEligibleMemberAction
    {
        [EnumMember]
        ReportOnly,
        [EnumMember]
        ReportAndRemove,
        [EnumMember]
        Ignore,
        [EnumMember]
        AutomaticRemediation,
        [EnumMember]
        Block,
        [EnumMember]
        Cancel,
        [EnumMember]
        Keep
    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "SAAccountAsOwnerSettings")]
    public enum SAAccountAsOwnerSettings
    {
        [EnumMember]
        Always,
        [EnumMember]
        IfSelected
    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "MembershipExpiration")]
    public enum MembershipExpiration
    {
        /// <summary>
        /// NotEnforced is 0, so an unset MembershipExpiration field reads as NotEnforced.
        /// </summary>
        [EnumMember]
        NotEnforced,
        [EnumMember]
        NewMembers,
        [EnumMember]
        All,
        [EnumMember]
        Limited,
        [EnumMember]
        TimeLimited,
        [EnumMember]
        Unlimited
    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "MemberJoinRestriction")]
    public enum MemberJoinRestriction
    {
        [EnumMember]
        Open,
        [EnumMember]
        Closed,
        [EnumMember]
        ApprovalRequired
    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "MemberDepartRestriction")]
    public enum MemberDepartRestriction
    {
        [EnumMember]
        Open,
        [EnumMember]
        Closed
    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "PrivacyTeamSettings")]
    public enum PrivacyTeamSettings
    {
        [EnumMember]
        Public,
        [EnumMember]
        Private
    }

    [Serializable]
    [DataContract(Namespace = "http://Cyverex.PolicyManager", Name = "ExistingGroupsProcessing")]
    public enum ExistingGroupsProcessing
    {
        /// <summary>
        /// IgnoreExistingAndReport is 0 and is therefore the default when no value is assigned.
        /// </summary>
        [EnumMember]
        IgnoreExistingAndReport,
        [EnumMember]
        TakeOverAndUpdateExisting,
        [EnumMember]
        TakeOverOnly,
        [EnumMember]
        Delete
    }
    #endregion

}
