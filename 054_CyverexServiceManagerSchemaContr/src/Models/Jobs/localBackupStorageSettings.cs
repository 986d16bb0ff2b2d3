/*
 * Local-disk variant of backupStorageSettings. It adds a path and the local file storages in use,
 * both marked System, next to the inherited location.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;


public class localBackupStorageSettings : backupStorageSettings
{
    public localBackupStorageSettings()
    {
        objectType = "cyverex.graph.localBackupStorageSettings";
    }


    [System]
    public string path
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    [System]
    public localFileStorage[] storages
    {
        get => GetMember<localFileStorage[]>();
        set => SetMember(value);
    }
}
