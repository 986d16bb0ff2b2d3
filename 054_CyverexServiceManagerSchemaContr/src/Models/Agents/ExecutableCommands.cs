/*
 * Defines the messages exchanged with a forest agent: commands that derive from
 * forestAgentCommand, results that derive from forestAgentCommandResult, the settings payload one
 * command carries, and the managedHost record describing a machine with an agent. Each command
 * constructor stamps two strings, a "cyverex.graph." prefixed objectType and a name taken from a
 * forestAgentCommandName member, so a new instance is tagged before any property is set. Every
 * property reads and writes through the inherited GetMember and SetMember calls instead of a
 * backing field. None of the DisplayName, Encrypted, Required or System attributes is read in this
 * file.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using System;
using System.Linq;

using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using System.Text.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

[DisplayName("Reset KRBTGT Account Password")]
public class resetKrbtgtPasswordCommand : forestAgentCommand
{
    /// <summary>
    /// The objectType and name are fixed here rather than passed in, so callers only fill in the
    /// payload properties after construction.
    /// </summary>
    public resetKrbtgtPasswordCommand()
    {
        this.objectType = "cyverex.graph.resetKrbtgtPasswordCommand";
        // nameof produces the member's identifier as a compile-time string, here
        // "ResetKrbtgtPassword", not the member's numeric value, so renaming that member changes
        // the name this command carries.
        this.name = nameof(forestAgentCommandName.ResetKrbtgtPassword);
    }

    [Encrypted]
    public string krbtgtPassword { get { return GetMember<string>(); } set { SetMember(value); } }
}

[DisplayName("Reset Domain Trust")]
public class resetTrustCommand : forestAgentCommand
{
    public resetTrustCommand()
    {
        this.objectType = "cyverex.graph.resetTrustCommand";
        // The name does not follow the class name: nameof yields "ResetTrustPassword" for this
        // resetTrustCommand.
        this.name = nameof(forestAgentCommandName.ResetTrustPassword);
    }

    /// <summary>
    /// Holds accountPassword entries as an array; no count or ordering is enforced here.
    /// </summary>
    public accountPassword[] trustPasswords { get { return GetMember<accountPassword[]>(); } set { SetMember(value); } }
}

[DisplayName("Restart AD Services")]
public class restartADServicesCommand : forestAgentCommand
{
    public restartADServicesCommand()
    {
        this.objectType = "cyverex.graph.restartADServicesCommand";
        // This command carries no payload; objectType and name are its whole content.
        this.name = nameof(forestAgentCommandName.RestartAD);
    }
}

[DisplayName("Seize FSMO Roles")]
public class seizeRolesCommand : forestAgentCommand
{
    public seizeRolesCommand()
    {
        this.objectType = "cyverex.graph.seizeRolesCommand";
        // Again the name differs from the class: a seizeRolesCommand is sent as "UpdateFSMORoles".
        this.name = nameof(forestAgentCommandName.UpdateFSMORoles);
    }

    /// <summary>
    /// The roles travel as one string rather than an array; its format is not checked in this
    /// class.
    /// </summary>
    public string fsmoRoles { get { return GetMember<string>(); } set { SetMember(value); } }
}

/// <summary>
/// Result types set only objectType and no name, unlike the command classes above.
/// </summary>
public class simpleCommandResult : forestAgentCommandResult
{
    public simpleCommandResult()
    {
        this.objectType = "cyverex.graph.simpleCommandResult";
    }

    public bool succeeded { get { return GetMember<bool>(); } set { SetMember(value); } }
}

[DisplayName("Reboot Machine")]
public class stagedRebootCommand : forestAgentCommand
{
    public stagedRebootCommand()
    {
        this.objectType = "cyverex.graph.stagedRebootCommand";
        // The display text says "Reboot Machine" while the name is "StagedReboot".
        this.name = nameof(forestAgentCommandName.StagedReboot);

    }
}

[DisplayName("Start Active Directory Domain Service")]
public class startActiveDirectoryCommand : forestAgentCommand
{
    public startActiveDirectoryCommand()
    {
        this.objectType = "cyverex.graph.startActiveDirectoryCommand";
        this.name = nameof(forestAgentCommandName.StartNTDS);
    }
}
[DisplayName("Start File Replication Service")]
public class startReplicationServiceCommand : forestAgentCommand
{
    public startReplicationServiceCommand()
    {
        this.objectType = "cyverex.graph.startReplicationServiceCommand";
        this.name = nameof(forestAgentCommandName.StartReplicationService);
    }
}

[DisplayName("Read Backup Location Information")]
public class storageInfoCommand : forestAgentCommand
{
    public storageInfoCommand()
    {
        this.objectType = "cyverex.graph.storageInfoCommand";
        this.name = nameof(forestAgentCommandName.GetLocalStorageInfo);
    }

    /// <summary>
    /// Marked Required, unlike the rest of this class's members; the marking is metadata and is not
    /// checked in this setter.
    /// </summary>
    [Required]
    public string backupStoragePath { get { return GetMember<string>(); } set { SetMember(value); } }
}

public class storageInfoCommandResult : forestAgentCommandResult
{
    public storageInfoCommandResult()
    {
        this.objectType = "cyverex.graph.storageInfoCommandResult";
    }

    /// <summary>
    /// Wraps the agent's answer in a localStorageInfo object rather than flat fields.
    /// </summary>
    public localStorageInfo storage { get { return GetMember<localStorageInfo>(); } set { SetMember(value); } }
}


[DisplayName("Uninstall Domain Controller")]
public class uninstallControllerCommand : forestAgentCommand
{
    public uninstallControllerCommand()
    {
        this.objectType = "cyverex.graph.uninstallControllerCommand";
        this.name = nameof(forestAgentCommandName.UninstallDC);
    }

    /// <summary>
    /// Two of the three credential members are marked Encrypted; adminUserName is left unmarked.
    /// </summary>
    [Encrypted]
    public string dSRMPassword { get { return GetMember<string>(); } set { SetMember(value); } }

    public string adminUserName { get { return GetMember<string>(); } set { SetMember(value); } }
    [Encrypted]
    public string adminUserPassword { get { return GetMember<string>(); } set { SetMember(value); } }
}

[DisplayName("Unjoin computer from a domain")]
public class unjoinDomainCommand : forestAgentCommand
{
    public unjoinDomainCommand()
    {
        this.objectType = "cyverex.graph.unjoinDomainCommand";
        this.name = nameof(forestAgentCommandName.UnjoinDomain);
    }
}

/// <summary>
/// Has no DisplayName attribute, unlike most commands here.
/// </summary>
public class updateAgentSettingsCommand : forestAgentCommand
{
    public updateAgentSettingsCommand()
    {
        this.objectType = "cyverex.graph.updateAgentSettingsCommand";
        this.name = nameof(forestAgentCommandName.UpdateAgentSettings);
    }

    /// <summary>
    /// The only PascalCase property in this file; its payload is the agentSettings object declared
    /// next.
    /// </summary>
    public agentSettings AgentSettings { get { return GetMember<agentSettings>(); } set { SetMember(value); } }
}

/// <summary>
/// Has no constructor, so no objectType is stamped here; it only groups the four settings sections
/// and a disabled flag.
/// </summary>
public class agentSettings : GraphObject
{
    public agentLoggingSettings loggingSettings { get { return GetMember<agentLoggingSettings>(); } set { SetMember(value); } }
    public agentRestoreSettings restoreSettings { get { return GetMember<agentRestoreSettings>(); } set { SetMember(value); } }
    public agentBackupSettings backupSettings { get { return GetMember<agentBackupSettings>(); } set { SetMember(value); } }
    public agentMiscSettings miscSettings { get { return GetMember<agentMiscSettings>(); } set { SetMember(value); } }
    public bool disabled { get { return GetMember<bool>(); } set { SetMember(value); } }
}

[DisplayName("Update DNS Delegation Zones")]
public class updateDnsDelegationCommand : forestAgentCommand
{
    public updateDnsDelegationCommand()
    {
        this.objectType = "cyverex.graph.updateDnsDelegationCommand";
        this.name = nameof(forestAgentCommandName.UpdateDNSDelegation);
    }

    /// <summary>
    /// Carries the zone delegations and the DNS server addresses as two independent arrays; nothing
    /// here links their lengths or entries.
    /// </summary>
    public dnsZoneDelegation[] zoneDelegations { get { return GetMember<dnsZoneDelegation[]>(); } set { SetMember(value); } }
    public hostAddress[] restoredDnsServers { get { return GetMember<hostAddress[]>(); } set { SetMember(value); } }



}

[DisplayName("Update AD DNS Forwarder")]
public class updateDnsForwardersCommand : forestAgentCommand
{
    public updateDnsForwardersCommand()
    {
        this.objectType = "cyverex.graph.updateDnsForwardersCommand";
        this.name = nameof(forestAgentCommandName.UpdateDNSForwarder);

    }

    /// <summary>
    /// Forwarders are plain strings rather than the hostAddress type used by the delegation
    /// command.
    /// </summary>
    public string[] dnsForwarders { get { return GetMember<string[]>(); } set { SetMember(value); } }
}

[DisplayName("Validate restore parameters")]
public class validateRestoreCommand : forestAgentCommand
{
    public validateRestoreCommand()
    {
        this.objectType = "cyverex.graph.validateRestoreCommand";
        this.name = nameof(forestAgentCommandName.ValidateRestore);
    }

    [Required]
    public string backupPath { get { return GetMember<string>(); } set { SetMember(value); } }
    /// <summary>
    /// An optional array of further paths beside the single Required backupPath.
    /// </summary>
    public string[] alternateBackupPath { get { return GetMember<string[]>(); } set { SetMember(value); } }

    [Encrypted]
    public string passphrase { get { return GetMember<string>(); } set { SetMember(value); } }
    /// <summary>
    /// The three target paths are each marked Required, alongside backupPath.
    /// </summary>
    [Required]
    public string targetDBDirPath { get { return GetMember<string>(); } set { SetMember(value); } }
    [Required]
    public string targetLogDirPath { get { return GetMember<string>(); } set { SetMember(value); } }
    [Required]
    public string targetSysvolPath { get { return GetMember<string>(); } set { SetMember(value); } }

    /// <summary>
    /// A plain bool, so it is a required value type rather than an optional one.
    /// </summary>
    public bool skipCRC32Check { get { return GetMember<bool>(); } set { SetMember(value); } }

    public string computerName { get { return GetMember<string>(); } set { SetMember(value); } }
    /// <summary>
    /// computerName and dsaDn are the only members of this class with no attribute.
    /// </summary>
    public string dsaDn { get { return GetMember<string>(); } set { SetMember(value); } }

}

[DisplayName("Wait for Active Directory Domain Service")]
public class waitActiveDirectoryAvailableCommand : forestAgentCommand
{
    public waitActiveDirectoryAvailableCommand()
    {
        this.objectType = "cyverex.graph.waitActiveDirectoryAvailableCommand";
        this.name = nameof(forestAgentCommandName.WaitNTDS);
    }

}

[DisplayName("Configure Windows Update")]
public class windowsUpdateCommand : forestAgentCommand
{
    public windowsUpdateCommand()
    {
        this.objectType = "cyverex.graph.windowsUpdateCommand";
        this.name = nameof(forestAgentCommandName.WindowsUpdate);
    }

    /// <summary>
    /// Declared nullable, so unlike the bool members it can hold no value at all.
    /// </summary>
    public windowsUpdateState? windowsUpdateState { get { return GetMember<windowsUpdateState?>(); } set { SetMember(value); } }

}

/// <summary>
/// Has no constructor and sets no objectType or name; it describes a machine through its addresses,
/// agent, status, credentials and recovery details.
/// </summary>
public class managedHost : connectedSystem
{
    /// <summary>
    /// Members marked System, such as this address list, are kept apart from the unmarked ones like
    /// domain and forest.
    /// </summary>
    [System]
    public string[] ipAddresses { get { return GetMember<string[]>(); } set { SetMember(value); } }

    [System]
    public agent agent { get { return GetMember<agent>(); } set { SetMember(value); } }

    public string domain { get { return GetMember<string>(); } set { SetMember(value); } }

    public string forest { get { return GetMember<string>(); } set { SetMember(value); } }

    [System]
    public string agentVersion { get { return GetMember<string>(); } set { SetMember(value); } }

    [System]
    public agentCompoundStatus agentStatus { get { return GetMember<agentCompoundStatus>(); } set { SetMember(value); } }

    [System]
    public DateTime heartBeatDateTime { get { return GetMember<DateTime>(); } set { SetMember(value); } }

    [System]
    public agentRegistrationStatus registrationStatus { get { return GetMember<agentRegistrationStatus>(); } set { SetMember(value); } }

    public passwordCredential credentials { get { return GetMember<passwordCredential>(); } set { SetMember(value); } }

    /// <summary>
    /// The backupSet type is written with its full namespace because none of the usings in this
    /// file imports StorageManagement.
    /// </summary>
    public Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement.backupSet[] backupSets { get { return GetMember<Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement.backupSet[]>(); } set { SetMember(value); } }
    /// <summary>
    /// Uses the same agentLoggingSettings type that agentSettings.loggingSettings uses.
    /// </summary>
    public agentLoggingSettings loggingSettings { get { return GetMember<agentLoggingSettings>(); } set { SetMember(value); } }

    [System]
    public cloudVirtualMachine vmInfo { get { return GetMember<cloudVirtualMachine>(); } set { SetMember(value); } }

    [System]
    public string osVersion { get { return GetMember<string>(); } set { SetMember(value); } }

    [System]
    public string recoverySiteId { get { return GetMember<string>(); } set { SetMember(value); } }
    public cloudRecoverySite recoverySite { get { return GetMember<cloudRecoverySite>(); } set { SetMember(value); } }

    public auxiliaryFileObject logsArchive { get { return GetMember<auxiliaryFileObject>(); } set { SetMember(value); } }

}
