/*
 * Holds the settings of a job derived from forestRecoveryDCSettings whose recovery method is
 * promoteAD: target-host credentials, database, log and SYSVOL paths, DNS and global catalog
 * options, and the domain account used for replication. Every property reads and writes through
 * the inherited GetMember and SetMember, and the class declares no fields of its own. The
 * constructor sets objectType and recoveryMethod, so a new instance carries both before any
 * property is assigned.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class installADFRDCSettings : forestRecoveryDCSettings
{
    public installADFRDCSettings()
    {
        objectType = "cyverex.graph.installADFRDCSettings";
        // promoteAD is what separates this class from installADFromMediaFRDCSettings, which sets
        // promoteADFromBackup.
        this.recoveryMethod = controllerRecoveryMethod.promoteAD;
    }

    public string targetHostUserName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// The three password members carry Confidential and Encrypted, while the user names and paths
    /// carry neither.
    /// </summary>
    [Confidential]
    [Encrypted]
    public string targetHostUserPassword
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    [Confidential]
    [Encrypted]
    public string dSRMPassword
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string databasePath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string logPath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string sYSVOLPath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public bool installDnsServer
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }
    /// <summary>
    /// These DNS lists, together with dnsClientServerAddress and alternateDNSServerAddresses, have
    /// no counterpart in installADFromMediaFRDCSettings.
    /// </summary>
    public dnsZoneDelegation[] customDnsZoneDelegations
    {
        get => GetMember<dnsZoneDelegation[]>();
        set => SetMember(value);
    }
    public string[] customDnsForwarders
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }
    public bool setAsGlobalCatalogServer
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }
    public bool skipChecks
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }
    public string dnsClientServerAddress
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string[] alternateDNSServerAddresses
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    // for replication
    [Required]
    public string domainUserName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// Required, confidential and encrypted, as is the same member in
    /// installADFromMediaFRDCSettings.
    /// </summary>
    [Required]
    [Confidential]
    [Encrypted]
    public string domainUserPassword
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string replicationSource
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

}
