/*
 * Holds the settings of a job derived from restoreFromBackupFRDCSettings whose recovery method is
 * promoteADFromBackup. Its members match installADFRDCSettings by name and attributes, except that
 * it has no custom DNS zone delegations, DNS forwarders, client DNS server address or alternate
 * DNS server addresses. Each property goes through the inherited GetMember and SetMember. The
 * constructor sets objectType and recoveryMethod before any caller assigns a property.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class installADFromMediaFRDCSettings : restoreFromBackupFRDCSettings
{
    public installADFromMediaFRDCSettings()
    {
        objectType = "cyverex.graph.installADFromMediaFRDCSettings";
        // The two classes differ by this value and by their base class.
        this.recoveryMethod = controllerRecoveryMethod.promoteADFromBackup;
    }

    public string targetHostUserName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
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
    /// <summary>
    /// installDnsServer is the only DNS option here, so no forwarders or delegations can be given
    /// with it.
    /// </summary>
    public bool installDnsServer
    {
        get => GetMember<bool>();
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

    // for replication
    [Required]
    public string domainUserName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// Confidential and Encrypted, as is the same member in installADFRDCSettings.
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
