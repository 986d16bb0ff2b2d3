/*
 * Describes how a single execution call behaves, as a set of bit flags that callers combine with |
 * and test with &. NotSet is 0, and the other 57 members each hold one bit, covering bits 0
 * through 56 in a row. The next free bit for a new member is 0x200000000000000. For example, Rule
 * | Preview gives 0x40000000000001.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Runtime.Serialization;

    [DataContract, System.Flags, System.Serializable]
    public enum ExecutionFlagsEnum : long
    {
        /// <summary>
        /// Because NotSet is 0, HasFlag(NotSet) returns true for any value, so test for "no flags"
        /// with == NotSet.
        /// </summary>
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
        FGMembershipPreview = 0x100,
        [EnumMember]
        Archive = 0x200,
        [EnumMember]
        EncryptedRun = 0x400,
        [EnumMember]
        FromGUI = 0x800,
        [EnumMember]
        GetObjectProperties = 0x1000,
        [EnumMember]
        IncludeExtensionRestriction = 0x2000,
        [EnumMember]
        IntegratedScript = 0x4000,
        [EnumMember]
        ManualTest = 0x8000,
        [EnumMember]
        RPReverseCheck = 0x10000,
        [EnumMember]
        RestrictFamilyGroupOperation = 0x20000,
        [EnumMember]
        RestrictPreview = 0x40000,
        [EnumMember]
        RestrictPreviewFamilyFiltered = 0x80000,
        [EnumMember]
        RestrictPreviewWithUnscoped = 0x100000,
        [EnumMember]
        ReturnResults = 0x200000,
        [EnumMember]
        RuntimeInternalCall = 0x400000,
        [EnumMember]
        SelfService = 0x800000,
        [EnumMember]
        TERMINATED_ON_EXO_CONFIG_PROB = 0x1000000,
        [EnumMember]
        WebImportCommand = 0x2000000,
        [EnumMember]
        WebQuery = 0x4000000,
        [EnumMember]
        WebRuleGetData = 0x8000000,
        [EnumMember]
        WebRulePrepareData = 0x10000000,
        [EnumMember]
        ALLOW_SYNC_EXEC = 0x20000000,
        [EnumMember]
        Asynchronous = 0x40000000,
        /// <summary>
        /// This is bit 31, the first bit past the range of a signed 32-bit int.
        /// </summary>
        [EnumMember]
        ByPassPrivileges = 0x80000000,
        /// <summary>
        /// This is a different bit from ByPassPrivileges, so testing one of them says nothing about
        /// the other.
        /// </summary>
        [EnumMember]
        BypassPermission = 0x100000000,
        [EnumMember]
        Commit = 0x200000000,
        [EnumMember]
        DataQuery = 0x400000000,
        [EnumMember]
        Dryrun = 0x800000000,
        [EnumMember]
        EXEC_RULE = 0x1000000000,
        [EnumMember]
        ExecuteOutbound = 0x2000000000,
        [EnumMember]
        ForcedExecutionFlag = 0x4000000000,
        [EnumMember]
        GetAutoCompleteItems = 0x8000000000,
        [EnumMember]
        IncludeSchemaElements = 0x10000000000,
        [EnumMember]
        InvokeActionRule = 0x20000000000,
        [EnumMember]
        Now = 0x40000000000,
        [EnumMember]
        POLICY_REVIEW = 0x80000000000,
        [EnumMember]
        PREVIEWCALL = 0x100000000000,
        [EnumMember]
        RequestRuleFlag = 0x200000000000,
        [EnumMember]
        SYNC_MODE = 0x400000000000,
        [EnumMember]
        SelfServiceCta = 0x800000000000,
        [EnumMember]
        SimulationExecutionFlag = 0x1000000000000,
        [EnumMember]
        ValidateAndGetAdditionalProperties = 0x2000000000000,
        [EnumMember]
        Verbose = 0x4000000000000,
        [EnumMember]
        AdminExecute = 0x8000000000000,
        [EnumMember]
        Cleanup = 0x10000000000000,
        [EnumMember]
        LimitResultsCount = 0x20000000000000,
        /// <summary>
        /// Preview, PreviewMode (0x80000000000000) and PREVIEWCALL (0x100000000000) are three
        /// separate bits, so a check for one of them does not match the others.
        /// </summary>
        [EnumMember]
        Preview = 0x40000000000000,
        [EnumMember]
        PreviewMode = 0x80000000000000,
        /// <summary>
        /// This is bit 56, the highest bit in use.
        /// </summary>
        [EnumMember]
        UserRun = 0x100000000000000

    }

}
