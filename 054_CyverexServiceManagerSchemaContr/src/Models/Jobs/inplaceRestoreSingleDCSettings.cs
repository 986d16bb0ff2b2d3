/*
 * In-place restore settings for a single controller, which fit in
 * domainControllersRecoveryJob.controllers. The constructor sets recoveryMethod to
 * restoreFromBackup after the base constructors have run. The class adds the backup set to
 * restore, its passphrase, and authoritative restore options for the directory and for SYSVOL.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class inplaceRestoreSingleDCSettings : singleDCRestoreSettings
{
    public inplaceRestoreSingleDCSettings()
    {
        objectType = "cyverex.graph.inplaceRestoreSingleDCSettings";
        this.recoveryMethod = controllerRecoveryMethod.restoreFromBackup;
    }

    public authoritativeRestoreParameters authoritativeRestore
    {
        get => GetMember<authoritativeRestoreParameters>();
        set => SetMember(value);
    }

    public bool sysvolAuthoritativeRestore
    {
        get => GetMember<bool>();
        set => SetMember(value);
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
}
