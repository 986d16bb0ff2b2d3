#pragma warning disable 1591
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Agent.ForestRecovery
{
    /// <summary>
    /// Parameter bag for a recovery workflow. Every public field is exposed by name through
    /// WorkflowContextParams, so renaming or retyping a field changes which parameter names and
    /// value types are accepted.
    /// </summary>
    public class WorkflowContext : Cyverex.Agent.ForestRecovery.Contracts.IWorkflowContext
    {
        public string Id {get;set;}

        public string Name {get;set;}

        public DCInfo DCInfo { get; set; }

        /// <summary>
        /// Public fields rather than properties are what WorkflowContextParams discovers; a member
        /// turned into a property disappears from KnownParams.
        /// </summary>
        public string BackupPath;

        public string BackupCopyPath;

        public string BackupAccessUserName;

        public string BackupAccessPassword;

        /// <summary>
        /// Fields of array type only accept array values in IsCompatible; a List of strings is not
        /// assignable to string[].
        /// </summary>
        public string[] AlternateBackupPath;

        /// <summary>
        /// Nullable so that "not supplied" can be told apart from an explicit false.
        /// </summary>
        public bool? UseRestApi;

        public string PassPhrase;

        /// <summary>
        /// The StorageClientType field type comes from the ServiceManager schema, so values must be
        /// of that enum type to pass IsCompatible.
        /// </summary>
        public ServiceManager.Schema.Contracts.Models.StorageManagement.storageClientType StorageClientType;

        /// <summary>
        /// Original Domain Controller name
        /// </summary>
        public string DCName;

        /// <summary>
        /// DNS domain name
        /// </summary>
        public string DnsDomainName;

        /// <summary>
        /// Forest dns name
        /// </summary>
        public string DnsForestName;

        /// <summary>
        /// Domain net bios name
        /// </summary>
        public string NetBIOSDomainName;

        /// <summary>
        /// Forest functional level. Mayby Windows2008, Windows200R2, Windows2010, Windows2012, Windows2016
        /// </summary>
        public string ForestModeString;

        /// <summary>
        /// Domain functional levelr. Mayby Windows2008, Windows200R2, Windows2010, Windows2012, Windows2016
        /// </summary>
        public string DomainModeString;

        /// <summary>
        /// Site name
        /// </summary>
        public string SiteName;

        /// <summary>
        /// Domain guid
        /// </summary>
        public string DomainGuid;

        /// <summary>
        /// Domain sid
        /// </summary>
        public string DomainSid;

        /// <summary>
        /// Distinguished name of NTDSA object
        /// </summary>
        public string DsaDn;

        /// <summary>
        /// Local ditts.dit file
        /// </summary>
        public string DitFilePath;

        /// <summary>
        /// Ditts path
        /// </summary>
        public string DitLogsPath;

        /// <summary>
        /// Local system hive registry file
        /// </summary>
        public string SystemHiveFilePath;

        /// <summary>
        /// Unlike TargetSysvolPath, this has no doc comment describing it; go by how callers use
        /// it.
        /// </summary>
        public string SysVolPath;

        /// <summary>
        /// Paired with AdminUserPassword below.
        /// </summary>
        public string AdminUserName;

        /// <summary>
        /// target user password
        /// </summary>
        public string AdminUserPassword;

        /// <summary>
        /// NDTS db password
        /// </summary>
        public string NewAdminPassword;

        /// <summary>
        /// Fast domain guid or disaster recovery mode domain controller name
        /// </summary>
        public string ComputerName;

        /// <summary>
        /// Has no doc comment; check callers before changing its meaning.
        /// </summary>
        public string InstallationMediaPath;

        /// <summary>
        /// preferred replication source DC
        /// </summary>
        public string ReplicationSourceDC;

        /// <summary>
        /// List of DNS servers.
        /// </summary>
        public string[] DNSServerIPAddresses;

        /// <summary>
        /// Indicated this is a read only DC
        /// </summary>
        public bool ReadOnlyReplica;

        /// <summary>
        /// Skip pre install checks
        /// </summary>
        public bool SkipChecks;

        /// <summary>
        /// Opt out from CRC integrity check. Should be used only when you know the data is corrupted.
        /// </summary>
        public bool SkipCRC32Check;

        /// <summary>
        /// Re-install DNS role (should be default to yes)
        /// </summary>
        public bool? InstallDns;
        
        /// <summary>
        /// Global catalog. Should be a default to yes
        /// </summary>
        public bool? GlobalCatalog;
        
        /// <summary>
        /// NTDS store path on the new drive
        /// </summary>
        public string TargetDBDirPath;
        
        /// <summary>
        /// NTDS transaction logs path on the new drive
        /// </summary>
        public string TargetLogDirPath;

        /// <summary>
        /// Sysvol data 
        /// </summary>
        public string TargetSysvolPath;

        /// <summary>
        /// Directory Services Restore Mode password
        /// </summary>
        public string DSRMPassword;

        /// <summary>
        /// AD role accounts password (DCs, krbtgt, trusted accounts in the process of DR)
        /// </summary>
        public string DCPassword;

        /// <summary>
        /// DC accounts and their passwords (Used on PRA)
        /// </summary>
        public Dictionary<string, string> AllDCPasswords;

        /// <summary>
        /// KRBTGT account password
        /// </summary>
        public string KrbtgtPassword;

        /// <summary>
        /// Trust passwords
        /// </summary>
        public Dictionary<string, string> TrustPasswords;

        /// <summary>
        /// Removed DCs
        /// </summary>
        public string[] RemovedDCs;

        /// <summary>
        /// Removed IP addresses
        /// </summary>
        public string[] RemovedIPs;

        /// <summary>
        /// Reflects the current domain controller names mapped to old (or restored) once
        /// </summary>
        public Dictionary<string, string> RestoredDCMap;

        /// <summary>
        /// dns delegations
        /// </summary>
        public DnsZoneDelegation[] DnsZoneDelegations;

        /// <summary>
        /// dns servers hostnames with an ip addresses
        /// </summary>
        public HostAddress[] RestoredDnsServers;

        /// <summary>
        /// IP Addresses of DNS Forwarders to be assigned to the DNS servers
        /// </summary>
        public string[] DNSForwarders;

        /// <summary>
        /// List of internal dns names
        /// </summary>
        public string[] DNSNames;

        /// <summary>
        /// List of netbios names
        /// </summary>
        public string[] NetbiosNames;

        /// <summary>
        /// List of replication partners - netbios names
        /// </summary>
        public string[] ReplicationPartners;

        /// <summary>
        /// FSMO (Flexible Single-Master Operations) roles
        /// </summary>
        public string FSMORoles;

        /// <summary>
        /// List of root subtree paths for authoritative restoration
        /// </summary>
        public string[] AuthoritativeSubtreeDN;

        /// <summary>
        /// Nullables for use on a LAB env to bump versions faster (Regular daily increment is 100,000)
        /// </summary>
        public long? AuthVersionIncrement;

        /// <summary>
        /// Nullable, so an unset value can be distinguished from an explicit false.
        /// </summary>
        public bool? IsSysvolAuthoritative;

        /// <summary>
        /// Arrays of BackupLocation; values must be BackupLocation[] to pass IsCompatible.
        /// </summary>
        public BackupLocation[] BackupLocations;
        
        /// <summary>
        /// Has no doc comment; check callers before changing its meaning.
        /// </summary>
        public string BackupStoragePath;

        public string[] BackupIds;

        /// <summary>
        /// SourceLocation and TargetLocation take a single BackupLocation, unlike the
        /// BackupLocations array above.
        /// </summary>
        public BackupLocation SourceLocation;

        public BackupLocation TargetLocation;
        
        /// <summary>
        /// Enum-typed; IsCompatible rejects a boxed int or a string for this field.
        /// </summary>
        public protocolState NetBIOSProtocol;

        public protocolState LLMNRProtocol;

        public windowsUpdateState WindowsUpdateState;

        /// <summary>
        /// echo string param
        /// </summary>
        public string EchoString1;

        /// <summary>
        /// echo string param No2
        /// </summary>
        public string EchoString2;

        /// <summary>
        /// Typed as object, so IsCompatible accepts any non-null value for it.
        /// </summary>
        public object AgentSettings;

        /// <summary>
        /// A property, not a field, so it is not a workflow parameter; JsonIgnore also keeps it out
        /// of serialized output.
        /// </summary>
        [JsonIgnore]
        public object VHD { get; set; }
               
        /// <summary>
        /// Holds test results
        /// </summary>
        public HealthCheckTest[] Tests;

    }
}
#pragma warning restore 1591
