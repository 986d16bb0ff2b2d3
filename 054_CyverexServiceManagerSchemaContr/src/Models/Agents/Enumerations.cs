/*
 * Declares the status, command-name and setting enums for the Agents models: agent status,
 * compound and registration status, logon and severity settings, forest agent command names,
 * functional levels, protocol and update switches, and task execution states. Several enums give a
 * number only to their first member, so the rest are numbered by position. Inserting a member in
 * the middle of such an enum therefore renumbers every member after it.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public enum agentStatus
    {
        none = 0,
    }

    public enum agentCompoundStatus
    {
        none = 0,

        /// <summary>
        /// Implicit numbering gives waitingApproval 1, deploymentInProgress 2, online 3, error 4
        /// and offline 5.
        /// </summary>
        waitingApproval,

        deploymentInProgress,

        online,

        error,

        offline
    }

    public enum agentRegistrationStatus
    {
        none = 0,

        waitingApproval,

        deploymentInProgress,

        /// <summary>
        /// Here approved takes 3 and error 4, the same numbers as online and error in
        /// agentCompoundStatus; offline (5) has no counterpart.
        /// </summary>
        approved,

        error,
    }

    public enum dsrmAdminLogon
    {
        DsrmOnly = 0,
        ADDSStopped = 1,
        Always = 2,
    }

    public enum bpaSeverity
    {
        Error = 0,
        Warning = 1,
        Information = 2
    }

    /// <summary>
    /// Names of the commands sent to the forest agent; the commands take the member name through
    /// nameof.
    /// </summary>
    public enum forestAgentCommandName
    {
        /// <summary>
        /// Implicit values run from 0 for GetLocalStorageInfo to 15 for WindowsUpdate in listing
        /// order.
        /// </summary>
        GetLocalStorageInfo,
        ResetKrbtgtPassword,
        ResetTrustPassword,
        RestartAD,
        StagedReboot,
        StartNTDS,
        StartReplicationService,
        UninstallDC,
        UnjoinDomain,
        UpdateAgentSettings,
        UpdateDNSDelegation,
        UpdateDNSForwarder,
        UpdateFSMORoles,
        ValidateRestore,
        WaitNTDS,
        WindowsUpdate
    }

    public enum functionalLevel
    {
        /// <summary>
        /// Starts at 2, so a default-initialized value (0) matches no member.
        /// </summary>
        windowsServer2003 = 2,
        windowsServer2008 = 3,
        windowsServer2008R2 = 4,
        windowsServer2012 = 5,
        windowsServer2012R2 = 6,
        windowsServer2016 = 7
    }

    public enum managedHostsStatus
    {
        none = 0
    }

    public enum protocolState
    {
        unspecified = -1,
        /// <summary>
        /// unspecified is -1, so a default value is this member (0); the @ only lets the keyword
        /// serve as the name default.
        /// </summary>
        @default = 0,
        enable = 1,
        disable = 2
    }

    public enum taskExecutionState
    {
        none = 0,
        idle = 1,
        starting = 2,
        started = 3,
        cancelling = 4,
        cancelled = 5,
        // a task the agent has run to its end (the agent's OperationState.Finished)
        finished = 6
    }

    public enum windowsUpdateState
    {
        /// <summary>
        /// enable is 0, so an uninitialized value means enable.
        /// </summary>
        enable = 0,
        disable = 1
    }
}
