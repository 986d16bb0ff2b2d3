/*
 * Abstract base for forest recovery settings that restore from a backup. It holds the backup set
 * and its passphrase, marked Confidential and Encrypted, plus custom DNS delegations, forwarders,
 * client server address and alternate DNS servers. inplaceRestoreFRDCSettings and
 * installADFromMediaFRDCSettings derive from it, and each sets its own recovery method.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

// base type for specialized DC settings in forest recovery restoring from backup

public abstract class restoreFromBackupFRDCSettings : forestRecoveryDCSettings
{
    public restoreFromBackupFRDCSettings()
    {
        objectType = "cyverex.graph.restoreFromBackupFRDCSettings";
    }


    public backupSet backup
    {
        get => GetMember<backupSet>();
        set => SetMember(value);
    }

    [Confidential]
    [Encrypted]
    public string passphrase
    {
        get => GetMember<string>();
        set => SetMember(value);
    }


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

    /// <summary>
    /// Spelled dNSClientServerAddress here, while installADFRDCSettings uses
    /// dnsClientServerAddress, so code reading both types by name must use each spelling.
    /// </summary>
    public string dNSClientServerAddress
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string[] alternateDNSServerAddresses
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }
}
