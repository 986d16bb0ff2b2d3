/*
 * Shared enumerations and string-constant classes for settings, sessions, service execution,
 * variable types and systems, option usage, work items and web parameters. In the Flags enums each
 * nonzero member is a distinct power of two, so members combine with bitwise OR. The other enums
 * are compared by value, and several of them skip numbers or set them out of order. Data-contract
 * members serialize by name while stored numbers depend on the values, so neither can be changed
 * freely.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Four independent bits, for example HideFromModifyRules | SettingBinaryValue is 5. None is 0,
    /// so a HasFlag(None) test is always true and cannot detect an empty value.
    /// </summary>
    [DataContract]
    [Flags]
    [Serializable]
    public enum SpecialSettingFlagsEnum
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        HideFromModifyRules = 1,
        [EnumMember]
        AadUser = 2,
        [EnumMember]
        SettingBinaryValue = 4,
        [EnumMember]
        NotUsedInGenericWQ = 8,
    }

    /// <summary>
    /// Stoped is 0 rather than a bit, so stopped means that no other flag is set. A value such as
    /// Started | Initialized (3) can be built, but Stoped cannot be found with a bit test.
    /// </summary>
    [DataContract]
    [Flags]
    [Serializable]
    public enum SessionStatusNotificationEnum
    {
        [EnumMember]
        Stoped = 0,
        [EnumMember]
        Started = 1,
        [EnumMember]
        Initialized = 2,
        [EnumMember]
        ErrorOnInitialiation = 4,
        [EnumMember]
        RunReplication = 8,
        [EnumMember]
        RequestReplicationData = 16,
    }

    [DataContract]
    [Flags]
    [Serializable]
    public enum SessionReturnFlagsEnum
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        SessionCorrupted = 1,
        [EnumMember]
        NeedToRemove = 2,
    }

    /// <summary>
    /// The enum is backed by long so that all 32 bits from 1 up to 0x80000000 stay positive.
    /// WorkWithRemote is bit 31 (2147483648), which exceeds int's maximum and would not compile as
    /// an int member. An unchecked cast of that member alone to int yields -2147483648.
    /// </summary>
    [DataContract]
    [Flags]
    [Serializable]
    public enum SessionFlagsEnum : long
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Office365OnlyNoAdditionalCloudConnection = 1,
        [EnumMember]
        AllAvaliable = 2,
        [EnumMember]
        IgnoreErrorOnOpenSession = 4,
        [EnumMember]
        ImportAllPossibleModules = 8,
        [EnumMember]
        DoNotOpenCloseConnections = 16,
        [EnumMember]
        RunCacheCommands = 32,
        /// <summary>
        /// Marked Obsolete, so any use gives a compiler warning. Bit 64 is still taken, and reusing
        /// it for another member would make stored values ambiguous.
        /// </summary>
        [EnumMember]
        [Obsolete]
        InitAzureModule = 64,
        [EnumMember]
        MainSession = 128,
        [EnumMember]
        AllowUsingLimited = 256,
        [EnumMember]
        AvoidCommandAutomaticVariables = 512,
        [EnumMember]
        CAN_REINIT = 1024,
        [EnumMember]
        CallFromProxy = 2048,
        [EnumMember]
        CheckUpdatesAndImportModule = 4096,
        [EnumMember]
        ClearVariables = 8192,
        [EnumMember]
        CmptSuport = 16384,
        [EnumMember]
        DoNotUseLimited = 32768,
        [EnumMember]
        DontCheckLicensePolicy = 65536,
        [EnumMember]
        DontFixAutoSharingChannel = 131072,
        [EnumMember]
        ImportModules = 262144,
        [EnumMember]
        Init = 524288,
        [EnumMember]
        LoadExtModules = 1048576,
        [EnumMember]
        LoadImportScripts = 2097152,
        [EnumMember]
        Mailbox = 4194304,
        [EnumMember]
        NotReadParameters = 8388608,
        [EnumMember]
        NotSupportO365SP = 16777216,
        [EnumMember]
        Office365 = 33554432,
        [EnumMember]
        OfflineMode = 67108864,
        [EnumMember]
        RunInitLogicPart = 134217728,
        [EnumMember]
        RunInitVariablesCode = 268435456,
        [EnumMember]
        Service = 536870912,
        [EnumMember]
        SessionAsSimpleCredManager = 1073741824,
        [EnumMember]
        WorkWithRemote = 0x80000000,
    }

    /// <summary>
    /// This is not a flags enum. Idle, RunRule, RuleCompleted and UpdateQueue take 0 to 3 by
    /// position, Stoped is explicitly -1 and ExecutingRule is 8. Values are therefore tested for
    /// equality, not as bits.
    /// </summary>
    [DataContract]
    [Serializable]
    public enum ServiceExecutionStatusEnum
    {
        [EnumMember]
        Idle,
        [EnumMember]
        RunRule,
        [EnumMember]
        RuleCompleted,
        [EnumMember]
        UpdateQueue,
        [EnumMember]
        Stoped = -1,
        [EnumMember]
        ExecutingRule = 8,
    }

    /// <summary>
    /// Members take 0 to 7 in declaration order, so inserting one shifts every later value.
    /// </summary>
    [DataContract]
    [Serializable]
    public enum VaTypeEnum
    {
        //normal text
        [EnumMember]
        String,
        //bool
        [EnumMember]
        Boolean,
        //number
        [EnumMember]
        Integer,
        //base64, not displayed
        [EnumMember]
        Blob,
        [EnumMember]
        DateTime,
        [EnumMember]
        Guid,
        [EnumMember]
        MultiSelect,
        [EnumMember]
        User
    }
    /// <summary>
    /// Values are AD 0, Office 1, ADAndOffice 2, then 4, 8, 16 and 32. There is no Flags attribute,
    /// and ADAndOffice is its own value rather than a combination of AD and Office.
    /// </summary>
    [DataContract]
    [Serializable]
    public enum VaSystemEnum
    {
        [EnumMember]
        AD,
        [EnumMember]
        Office,
        [EnumMember]
        ADAndOffice,
        [EnumMember]
        Actual = 4,
        [EnumMember]
        ExternalSystem = 8,
        [EnumMember]
        FamilyGroup = 16,
        [EnumMember]
        ThirdParty = 32
    }

    /// <summary>
    /// None to DefaultNewlyAssigned take 0 to 3 by position. Value 4 is unused, and NotCollected
    /// onward are set explicitly from 5 to 11.
    /// </summary>
    public enum ServiceOptionUsageStatus
    {
        //==none of 0 is filled
        None,
        //==value collected or set from user interface
        Collected,
        //===value empty and setting has default value
        Default,
        //===value empty since there are no default, but from following progtramming logic it was set automaticaly to default
        DefaultNewlyAssigned,
        //===setting is required in policy but reason is not collected
        NotCollected = 5,
        AssignedNewlyAndUnused = 6,
        AssignedNewlyAndUsedPartially = 7,
        Included = 8,
        MissingUsage = 9,
        Skipped = 10,
        SkippedMissing = 11,
    }

    /// <summary>
    /// Indicates current state of work item
    /// </summary>
    public enum WorkItemStateEnum
    {
        //approval work items states
        [EnumMember]
        ApprovalPendingNew = 2,
        /// <summary>
        /// Values are grouped by numeric range rather than by declaration order. Approval and
        /// certification states interleave at 1 to 4, completed states use 10, 20 and 21, expired
        /// states 30 and 31, and cancelled states 40 and 41.
        /// </summary>
        [EnumMember]
        ApprovalPendingEscalated = 4,
        [EnumMember]
        ApprovalCompletedApproved = 20,
        [EnumMember]
        ApprovalCompletedRejected = 21,
        [EnumMember]
        ApprovalExpired = 31,
        [EnumMember]
        ApprovalCancelled = 41,
        //certification states
        [EnumMember]
        CertificationPendingNew = 1,
        [EnumMember]
        CertificationPendingEscalated = 3,
        [EnumMember]
        CertificationCompletedCertified = 10,
        [EnumMember]
        CertificationExpired = 30,
        [EnumMember]
        CertificationCancelled = 40,
        //scheduled op states
        [EnumMember]
        ScheduledOpNew = 70,
        [EnumMember]
        ScheduledOpCompleted = 80,
        [EnumMember]
        ScheduledOpCancelled = 90,
        /// <summary>
        /// Scheduled-operation states use 70, 80 and 90, and the remaining states follow at 91 to
        /// 99. No member is 0, so an unset field holds a number that names no member.
        /// </summary>
        [EnumMember]
        ApprovalApprovedReady = 91,
        [EnumMember]
        ApprovalApprovedScheduled = 92,
        [EnumMember]
        ApprovalPending = 93,
        [EnumMember]
        Awaiting = 94,
        [EnumMember]
        ExecutionFailure = 95,
        [EnumMember]
        ExecutionSuccess = 96,
        [EnumMember]
        ObjectScheduled = 97,
        [EnumMember]
        Scheduled = 98,
        [EnumMember]
        Succeeded = 99
    }

    /// <summary>
    /// Indicates type of the Work Item
    /// </summary>
    public enum WorkItemTypeEnum
    {
        /// <summary>
        /// Members run from 1 to 7 with no zero member, so default(WorkItemTypeEnum) matches none
        /// of them and Enum.IsDefined returns false for it.
        /// </summary>
        [EnumMember]
        Requestforapproval = 1,
        [EnumMember]
        Requestforgroupcertification = 2,
        [EnumMember]
        RequestforSelfServiceEnrollment = 3,
        [EnumMember]
        RequestfortrainingparticipationTeams = 4,
        [EnumMember]
        ScheduledOperation = 5,
        [EnumMember]
        TimeBoundGroupMembershipAddition = 6,
        [EnumMember]
        TimeBoundGroupMembershipRemoval = 7,
    }
    /// <summary>
    ///  Common name values for WebParameters
    /// </summary>
    public static class WebParametersNames
    {
        /// <summary>
        /// Every value is a const that is copied into each calling assembly at compile time.
        /// Changing a value without rebuilding those callers leaves the two sides using different
        /// names.
        /// </summary>
        public const string QueryStringParamName = "CyverexQuickSearch";
        public const string QueryCyverexWebMaxResults = "CyverexWebMaxResults";
        public const string CyverexSelectedObjectsIds = "CyverexSelectedObjectsIds"; //its set by web client
        public const string ApprovalOperationActionResults = "ApprovalOperationActionResults"; //its set by web client
        public const string ApproverInfo = "ApproverInfo"; //its set by web client
        public const string CyverexBeforeValuesParam = "CyverexBeforeValuesParam"; //its set by web client
        public const string QueryCyverexWebViewId = "CyverexWebViewId";
        public const string SelectedReportRuleObjScope = "SelectedReportRuleObjScope"; //used to set selected form rule
        public const string QueryRunReportScopeParam = "QueryRunReportScopeParam"; //used when trigger the rule
        public const string CyverexReportNewName = "CyverexReportNewName";
        public const string QueryCyverexGCManagedWebViewId = "GCManagedViewID";
        public const string QueryCyverexTag = "CyverexTag";
        public const string SelectedSearchScope = "CyverexSelectedSearchScope";
        public const string ProhibitedSearchScopes = "CyverexProhibitedSearchScopes";
        public const string AdditionalColumns = "CyverexAdditionalColumns";
        public const string AdditionalReadProperties = "CyverexAdditionalReadProperties";
        public const string TargetFormPropertyId = "CyverexTargetFormPropertyId";
        public const string TargetFormActionCommandId = "CyverexTargetFormActionCommandId";
        public const string ReverseLookupDNs = "ReverseLookupDNs";
        public const string ReverseLookupUPNs = "ReverseLookupUPNs";
        public const string FormActionScope = "FormActionScope"; //v8.5 and before use this paramter
        public const string FormActionScope1 = "FormActionScope1"; //v9.0 introduced named parameters
        public const string FormScope = "FormScope";
        public const string FormCMDFilterAdditional = "FormCMDFilterAdditional";
        public const string FormAdminUnitId = "FormAdminUnitId";//v9.0 modifty map to use name as primary
        public const string FormServer = "FormServer";
        public const string FormCredential = "FormCredential";
        /// <summary>
        /// Text joined with this five-character separator must be split on the whole string, not on
        /// its single characters.
        /// </summary>
        public const string SecSpliter = "[>|<]"; // 'sec' param is constructed with each param seperated by this spliter string
        public const string MyADGroupsUseIndirectName = "FormMyADGroupsUseIndirect";
        public const string SelfServiceUserGroupSidsStringName = "SelfServiceUserGroupSidsString";
    }

    /// <summary>
    /// Holds one preference type name, compiled into callers as a const in the same way.
    /// </summary>
    public static class WebUserPerferenceTypes
    {
        public const string WebQueryColumns = "WebQueryColumns";
    }
}
