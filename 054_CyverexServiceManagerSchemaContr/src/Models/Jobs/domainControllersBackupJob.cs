/*
 * Job that backs up several domain controllers together: each entry in controllers is a
 * backupDCSettings, and storages lists the file storages the job uses. It also keeps the outcome
 * of its last verification, a local backup path, a replication option and the encryption choice
 * with its passphrase. These members repeat names found on dCJobSettings, so the job holds its own
 * values next to each controller's.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

[DisplayName("Domain Controllers Backup Job")]
public class domainControllersBackupJob : job
{
    public domainControllersBackupJob()
    {
        objectType = "cyverex.graph.domainControllersBackupJob";
    }

    public backupDCSettings[] controllers
    {
        get => GetMember<backupDCSettings[]>();
        set => SetMember(value);
    }

    public fileStorage[] storages
    {
        get => GetMember<fileStorage[]>();
        set => SetMember(value);
    }

    [System]
    public executionMessage[] lastVerificationMessages
    {
        get => GetMember<executionMessage[]>();
        set => SetMember(value);
    }
    [System]
    public executionResult lastVerificationStatus
    {
        get => GetMember<executionResult>();
        set => SetMember(value);
    }
    public string lastVerificationRecordId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }


    public string localBackupPath
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public replicationOption replicationOption
    {
        get => GetMember<replicationOption>();
        set => SetMember(value);
    }
    public bool encrypt
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }
    /// <summary>
    /// Marked Encrypted but not Confidential, unlike the passphrases on the restore settings types.
    /// </summary>
    [Encrypted]
    public string passphrase
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
