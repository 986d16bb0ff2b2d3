namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

/// <summary>
/// Represents a local database storage.
/// </summary>
public class localDatabaseStorage : databaseStorage
{
    /// <summary>
    /// Gets or sets the local db instance pipe name.
    /// </summary>
    [Attributes.Computed]
    public string instancePipeName
    {
        // Computed; the pipe name of the local instance is filled by the service.
        get => GetMember<string>();
        set => SetMember(value);
    }
}
