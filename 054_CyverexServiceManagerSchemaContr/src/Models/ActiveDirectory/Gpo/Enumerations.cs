/*
 * Declares the value sets for the Gpo models: policy and preference switches, preference actions,
 * options, contexts and startup types, service, power and failure settings, protocol and traffic
 * values, certificate and revocation checks, zones, security levels, script types and user rights
 * assignments. The types only name numbers and hold no behavior. Each member's number is what a
 * cast from an integer maps through, so renumbering a member changes what every such cast means.
 * Most enums start at zero, some use -1 for an unset or unknown state, some leave gaps, and the
 * few marked [Flags] allow several options in one value.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <ignore/>
    public enum policySwitchYesNo
    {
        /// <summary>
        /// Unset is -1 rather than 0, so a default-initialized value of this type reads as No, not
        /// NotConfigured.
        /// </summary>
        NotConfigured = -1,
        No = 0,
        Yes = 1,
    }

    /// <ignore/>
    public enum preferenceSwitchValue
    {
        Disabled = 0,
        Enabled = 1,
    }

    /// <ignore/>
    public enum preferenceSwitchOnOff
    {
        Off = 0,
        On = 1,
    }

    /// <ignore/>
    public enum preferenceSwitchYesNo
    {
        No = 0,
        Yes = 1,
    }

    /// <ignore/>
    public enum preferenceSwitchHideShow
    {
        /// <summary>
        /// NoChange is 0, so an unset value means no change; Hide and Show are separate choices,
        /// not bits.
        /// </summary>
        NoChange = 0,
        Hide = 1,
        Show = 2,
    }

    /// <ignore/>
    public enum preferenceState
    {
        /// <summary>
        /// Here the zero member is Disable and the no-change member is 2, so an uninitialized value
        /// reads as Disable, unlike preferenceSwitchHideShow.
        /// </summary>
        Disable = 0,
        Enable = 1,
        No_Change = 2,
    }

    /// <ignore/>
    public enum qosYesNo
    {
        No = 0,
        Yes = 1,
    }

    /// <ignore/>
    public enum psRunOrder
    {
        PSNotConfigured = 0,
        RunPSFirst = 1,
        RunPSSecond = 2,
    }

    /// <ignore/>
    public enum trustedPublishersPublishSelector
    {
        Users = 0,
        LocalAdmins = 1,
        EnterpriseAdmins = 2,
    }

    /// <ignore/>
    public enum trustedPublishersManager
    {
        AllAdminsAndUsers = 0,
        AllAdmins = 1,
        EntAdminsOnly = 2,
    }

    /// <ignore/>
    public enum preferenceSettingsKind
    {
        Typical = 0,
        Advanced = 1,
    }

    /// <ignore/>
    public enum protocol
    {
        /// <summary>
        /// AHESP is its own value, not AH | ESP, which would be 0 | 1 = 1, the same as ESP.
        /// </summary>
        AH = 0,
        ESP = 1,
        AHESP = 2,
        Unknown = 3,
    }

    /// <ignore/>
    public enum trafficDirection
    {
        In = 0,
        Out = 1,
        Unknown = 2,
    }

    /// <ignore/>
    public enum presharedKeyEncoding
    {
        None = 0,
        UTF8 = 1,
        /// <summary>
        /// Unknown sits at -1 below None, so a default value is None, not Unknown.
        /// </summary>
        Unknown = -1,
    }

    /// <ignore/>
    public enum ruleAction
    {
        Allow = 0,
        Deny = 1,
    }

    /// <ignore/>
    public enum authProtocol
    {
        No = 0,
        Yes = 1,
        Unknown = 2,
    }

    /// <ignore/>
    public enum preferenceVPNContext
    {
        AllUsersConnection = 0,
        UserConnection = 1,
    }

    /// <ignore/>
    public enum preferenceVPNType
    {
        Automatic = 0,
        PPTP = 1,
        L2TPIPSec = 2,
    }

    /// <ignore/>
    public enum rootCAsCanTrust
    {
        ThirdPartyAndEnterpriseRoot = 0,
        /// <summary>
        /// Only 0 and 8 are named; any other integer cast to this type has no member name and
        /// formats as its number.
        /// </summary>
        EnterpriseRoot = 8,
    }
    public enum regType
    {
        /// <summary>
        /// Numbering has gaps at 5, 6, 8 to 10 and 12 to 36, so an integer in a gap casts to an
        /// unnamed value.
        /// </summary>
        None = 0,
        String = 1,
        ExpString = 2,
        Binary = 3,
        Number = 4,
        MultiString = 7,
        LongNumber = 11,
        Unknown = 37,
        // A registry.pol "**del." entry: the value is deleted rather than set.
        Delete = 38,
    }

    /// <ignore/>
    public enum serviceStartupMode
    {
        /// <summary>
        /// Numbers differ from preferenceStartupType, where Manual is 1, Disabled 2 and Automatic
        /// 3, so convert between the two by name, not by casting.
        /// </summary>
        BootStart = 0,
        SystemStart = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4,
    }

    /// <ignore/>
    public enum revokeCheck
    {
        Neither = 0,
        TimestampOnly = 1,
        PublisherOnly = 2,
        /// <summary>
        /// PublisherAndTimestamp (3) equals TimestampOnly | PublisherOnly (1 | 2), so combining
        /// those two with | yields this named value even though the type has no [Flags] attribute.
        /// </summary>
        PublisherAndTimestamp = 3,
    }

    /// <ignore/>
    public enum strongCRLCheck
    {
        DisableCRLChecking = 0,
        FailIfRevoked = 1,
        FailOnAny = 2,
        /// <summary>
        /// Unknown is -1, so a default value is DisableCRLChecking (0), not Unknown.
        /// </summary>
        Unknown = -1,
    }

    /// <ignore/>
    public enum zone
    {
        LocalComputer = 0,
        LocalIntranet = 1,
        TrustedSites = 2,
        Internet = 3,
        RestrictedSites = 4,
    }

    /// <ignore/>
    public enum securityLevel
    {
        /// <summary>
        /// Disallowed is 0 and the rest are single bits, Untrusted 4096, Restricted 65536,
        /// BasicUser 131072 and Unrestricted 262144, rising in listing order; without [Flags], a
        /// combination of two has no name.
        /// </summary>
        Disallowed = 0,
        Untrusted = 0x1000,
        Restricted = 0x10000,
        BasicUser = 0x20000,
        Unrestricted = 0x40000,
    }

    /// <ignore/>
    public enum securityType
    {
        Propogate = 0,
        Prevent = 1,
        Replace = 2,
    }

    /// <ignore/>
    public enum scriptType
    {
        None = 0,
        Logon = 1,
        Logoff = 2,
        Startup = 3,
        Shutdown = 4,
    }

    /// <ignore/>
    public enum tracingLevel
    {
        Disabled = 0,
        Basic = 1,
        Advanced = 2,
        Debug = 3,
    }

    /// <ignore/>
    public enum userRightsAssignmentType
    {
        /// <summary>
        /// Values run consecutively from 0 to 45 in listing order, so a member appended without a
        /// number takes 46 and no existing number shifts.
        /// </summary>
        NetworkLogonRight = 0,
        TcbPrivilege = 1,
        MachineAccountPrivilege = 2,
        IncreaseQuotaPrivilege = 3,
        InteractiveLogonRight = 4,
        RemoteInteractiveLogonRight = 5,
        BackupPrivilege = 6,
        ChangeNotifyPrivilege = 7,
        SystemTimePrivilege = 8,
        CreatePagefilePrivilege = 9,
        CreateTokenPrivilege = 10,
        CreatePermanentPrivilege = 11,
        DebugPrivilege = 12,
        DenyNetworkLogonRight = 13,
        DenyBatchLogonRight = 14,
        DenyServiceLogonRight = 15,
        DenyInteractiveLogonRight = 16,
        DenyRemoteInteractiveLogonRight = 17,
        EnableDelegationPrivilege = 18,
        RemoteShutdownPrivilege = 19,
        AuditPrivilege = 20,
        LoadDriverPrivilege = 21,
        IncreaseBasePriorityPrivilege = 22,
        LockMemoryPrivilege = 23,
        BatchLogonRight = 24,
        ServiceLogonRight = 25,
        SecurityPrivilege = 26,
        SystemEnvironmentPrivilege = 27,
        ManageVolumePrivilege = 28,
        ProfileSingleProcessPrivilege = 29,
        SystemProfilePrivilege = 30,
        UndockPrivilege = 31,
        AssignPrimaryTokenPrivilege = 32,
        RestorePrivilege = 33,
        ShutdownPrivilege = 34,
        SyncAgentPrivilege = 35,
        TakeOwnershipPrivilege = 36,
        UnsolicitedInputPrivilege = 37,
        ImpersonatePrivilege = 38,
        CreateGlobalPrivilege = 39,
        TrustedCredManAccessPrivilege = 40,
        IncreaseWorkingSetPrivilege = 41,
        RelabelPrivilege = 42,
        TimeZonePrivilege = 43,
        CreateSymbolicLinkPrivilege = 44,
        DelegateSessionUserImpersonatePrivilege = 45,
    }

    /// <ignore/>
    public enum wLanPolicyType
    {
        Vista = 0,
        XP = 1,
    }

    /// <ignore/>
    public enum preferenceAction
    {
        Create = 0,
        Replace = 1,
        Update = 2,
        Delete = 3,
    }

    /// <ignore/>
    public enum preferenceContext
    {
        System = 0,
        User = 1,
    }

    /// <ignore/>
    public enum preferenceEncryptionType
    {
        None = 0,
        Optional = 1,
        Required = 2,
        RequiredMax = 3,
    }

    /// <ignore/>
    public enum preferenceFailureAction
    {
        /// <summary>
        /// NoChange (0) and NoAction (1) are distinct values, so an unset value is NoChange.
        /// </summary>
        NoChange = 0,
        NoAction = 1,
        Restart = 2,
        Reboot = 3,
        RunCmd = 4,
    }

    /// <ignore/>
    [Flags]
    public enum preferenceFileAttribute
    {
        /// <summary>
        /// Each member is one bit, so ReadOnly | Hidden is 3 and formats as "ReadOnly, Hidden";
        /// there is no named zero, so a value with no attribute set formats as 0.
        /// </summary>
        ReadOnly = 1,
        Hidden = 2,
        Archive = 4,
    }

    /// <ignore/>
    [Flags]
    public enum preferenceOption
    {
        /// <summary>
        /// Bits combine freely: BypassErrors | ApplyOnce is 0x9 and all four together are 0xF.
        /// </summary>
        BypassErrors = 0x1,
        UserContext = 0x2,
        RemoveWhenNoLongerApplied = 0x4,
        ApplyOnce = 0x8,
    }

    /// <ignore/>
    public enum preferencePowerAction
    {
        DoNothing = 0,
        Sleep = 1,
        StandBy = 2,
        Hibernate = 3,
        Shutdown = 4,
    }

    /// <ignore/>
    public enum preferencePowerManagement
    {
        Off = 0,
        Moderate = 1,
        Maximum = 2,
    }

    /// <ignore/>
    public enum preferenceServiceAction
    {
        NoChange = 0,
        Start = 1,
        Stop = 2,
        Restart = 3,
        RestartIfRequired = 4,
    }

    /// <ignore/>
    [Flags]
    public enum preferenceShareFlags
    {
        /// <summary>
        /// All three share kinds together make 7.
        /// </summary>
        AllRegular = 1,
        AllHidden = 2,
        AllAdminDrive = 4,
    }

    /// <ignore/>
    public enum preferenceStartupType
    {
        NoChange = 0,
        Manual = 1,
        Disabled = 2,
        Automatic = 3,
        /// <summary>
        /// AutoDelayed (4) has no match in serviceStartupMode, where 4 is Disabled.
        /// </summary>
        AutoDelayed = 4,
    }
}
