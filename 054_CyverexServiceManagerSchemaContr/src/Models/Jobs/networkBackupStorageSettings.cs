/*
 * Network variant of backupStorageSettings. It adds a storage id and the networkStorage object
 * itself, both marked System; they are separate members, so setting one does not set the other.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;


public class networkBackupStorageSettings : backupStorageSettings
{
    public networkBackupStorageSettings()
    {
        objectType = "cyverex.graph.networkBackupStorageSettings";
    }


    [System]
    public string storageId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    [System]
    public networkStorage storage
    {
        get => GetMember<networkStorage>();
        set => SetMember(value);
    }
}
