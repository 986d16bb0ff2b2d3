namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

/// <summary>
/// Represents a file storage.
/// </summary>
public class fileStorage : managedStorage
{
    /// <summary>
    /// Gets or sets the repository path.
    /// </summary>
    public string path
    {
        // Path and serverName together locate the repository; temporary marks a repository not
        // meant to persist.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the target server name.
    /// </summary>
    public string serverName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the backup sets collection.
    /// </summary>
    public backupSet[] backupSets
    {
        // Backup sets stored in this repository; each set links back through its storage property.
        get => GetMember<backupSet[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the repository is temporary.
    /// </summary>
    public bool temporary
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }
}
