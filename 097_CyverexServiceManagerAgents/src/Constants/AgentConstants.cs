using System;

namespace Cyverex.ServiceManager.Agents.Constants
{
    /// <summary>
    /// Defines constants related to <see cref="Agent"/>.
    /// </summary>
    public static class AgentProps
    {
        /// <summary>
        /// Specifies version
        /// </summary>
        public const string Version = "version";
        /// <summary>
        /// Specifies agent installation path.
        /// </summary>
        public const string InstallationPath = "installationPath";
        /// <summary>
        /// Specifies installation status.
        /// </summary>
        public const string Status = "status";
        /// <summary>
        /// Specifies compound status.
        /// </summary>
        public const string CompoundStatus = "compoundStatus";
        /// <summary>
        /// Specifies registration statues.
        /// </summary>
        public const string RegistrationStatus = "registrationStatus";
        /// <summary>
        /// Specifies client secrets.
        /// </summary>
        public const string Secrets = "secrets";
        /// <summary>
        /// Specifies agent tasks.
        /// </summary>
        public const string Tasks = "tasks";
        /// <summary>
        /// Specifies managed host.
        /// </summary>
        public const string Host = "host";
        /// <summary>
        /// Specifies backup sets
        /// </summary>
        public const string BackupSets = "backupSets";
        /// <summary>
        /// Specifies agent response time.
        /// </summary>
        public const string HeartBeatDateTime = "heartBeatDateTime";
        /// <summary>
        /// Specifies agent logging settings.
        /// </summary>
        public const string LoggingSettings = "loggingSettings";
        /// <summary>
        /// Specifies time period since agent's last respond.
        /// </summary>
        public const string LastRespondPeriod = "lastRespondPeriod";
        /// <summary>
        /// Specifies agent respond timeout.
        /// </summary>
        public const string UnrespondingTimeout = "unrespondingTimeout";
        /// <summary>
        /// Specifies agent backup settings.
        /// </summary>
        public const string BackupSettings = "backupSettings";
        /// <summary>
        /// Specifies agent restore settings.
        /// </summary>
        public const string RestoreSettings = "restoreSettings";
        /// <summary>
        /// Specifies agent miscellaneous settings.
        /// </summary>
        public const string MiscSettings = "miscSettings";
    }
    /// <summary>
    /// Defines constants related to <see cref="AgentTask"/>.
    /// </summary>
    public static class AgentTaskProps
    {
        /// <summary>
        /// Specifies agent task start time.
        /// </summary>
        public const string StartedDateTime = "startedDateTime";
        /// <summary>
        /// Specifies agent task completion time.
        /// </summary>
        public const string CompletionDatetime = "completionDatetime";
        /// <summary>
        /// Specifies agent task heart beet period.
        /// </summary>
        public const string HeartBeatDateTime = "heartBeatDateTime";
        /// <summary>
        /// Specifies agent id.
        /// </summary>
        public const string AgentId = "agentId";
        /// <summary>
        /// Specifies action id.
        /// </summary>
        public const string ActionId = "actionId";
        /// <summary>
        /// Specifies execution state.
        /// </summary>
        public const string ExecutionState = "executionState";
        /// <summary>
        /// Specifies execution result.
        /// </summary>
        public const string ExecutionResult = "executionResult";
        /// <summary>
        /// Specifies task errors.
        /// </summary>
        public const string Errors = "errors";
        /// <summary>
        /// Specifies agent command.
        /// </summary>
        public const string Command = "command";
        /// <summary>
        /// Specifies command result.
        /// </summary>
        public const string CommandResult = "commandResult";
        /// <summary>
        /// Specifies an <see cref="Agent"/>.
        /// </summary>
        public const string Agent = "agent";
        /// <summary>
        /// Specifies an action.
        /// </summary>
        public const string Action = "action";
    }
    /// <summary>
    /// Defines constants related to <see cref="ManagedHost"/>.
    /// </summary>
    public static class ManagedHostProps
    {
        /// <summary>
        /// Specifies host name.
        /// </summary>
        public const string HostName = "name";
        /// <summary>
        /// Specifies association of IP address.
        /// </summary>
        public const string IpAddresses = "ipAddresses";
        /// <summary>
        /// Specifies host state.
        /// </summary>
        public const string State = "state";
        /// <summary>
        /// Specifies host credentials.
        /// </summary>
        public const string Credentials = "credentials";
        /// <summary>
        /// Specifies host backup sets.
        /// </summary>
        public const string BackupSets = "backupSets";
        /// <summary>
        /// Specifies host agent.
        /// </summary>
        public const string Agent = "agent";
        /// <summary>
        /// Specifies host domain.
        /// </summary>
        public const string Domain = "domain";
        /// <summary>
        /// Specifies host forest.
        /// </summary>
        public const string Forest = "forest";
        /// <summary>
        /// Specifies host agent version.
        /// </summary>
        public const string AgentVersion = "agentVersion";
        /// <summary>
        /// Specifies host agent status.
        /// </summary>
        public const string AgentStatus = "agentStatus";
        /// <summary>
        /// Specifies host agent heart beet period.
        /// </summary>
        public const string HeartBeatDateTime = "heartBeatDateTime";
        /// <summary>
        /// Specifies host agent registration status.
        /// </summary>
        public const string AgentRegistrationStatus = "registrationStatus";
        /// <summary>
        /// Specifies host agent logging settings.
        /// </summary>
        public const string LoggingSettings = "loggingSettings";
        /// <summary>
        /// Specifies host VM hardware information.
        /// </summary>
        public const string VmInfo = "vmInfo";
        /// <summary>
        /// Specifies host OS version.
        /// </summary>
        public const string OsVersion = "osVersion";
        /// <summary>
        /// Specifies host recovery site id.
        /// </summary>
        public const string RecoverySiteId = "recoverySiteId";
        /// <summary>
        /// Specifies host recovery site.
        /// </summary>
        public const string RecoverySite = "recoverySite";
        /// <summary>
        /// Specifies host VM id.
        /// </summary>
        public const string VmInfoVmId = "vmId";
    }
}
