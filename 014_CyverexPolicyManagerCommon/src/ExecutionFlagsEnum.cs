/*
 * Each member after NotSet is its own power of two, so members combine with |; for example, Rule |
 * ValidateData is 0x9, and HasFlag tests each bit separately.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Runtime.Serialization;

    [DataContract, System.Flags, System.Serializable]
    public enum ExecutionFlagsEnum
    {
        [EnumMember]
        NotSet = 0,                  
        [EnumMember]
        Rule = 0x1,
        [EnumMember]
        WebRule = 0x2,
        [EnumMember]
        GroupRule = 0x4,
        [EnumMember]
        ValidateData = 0x8,
        [EnumMember]
        GetAdditionalData = 0x10,
        [EnumMember]
        GroupRuleRestriction = 0x20,
        [EnumMember]
        RGValidateMembersEligibility = 0x40,
        [EnumMember]
        FGGroupsPreview = 0x80,
        [EnumMember]
        FGMembershipPreview = 0x100

    }

}
