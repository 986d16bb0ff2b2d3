namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

/// <summary>
/// A set component.
/// </summary>
public class backupComponent : GraphObject
{
    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string name
    {
        // One named part of a backup set with its size and where its copies are stored.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the size.
    /// </summary>
    public long? size
    {
        // Null when the size is unknown rather than zero.
        get => GetMember<long?>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the locations.
    /// </summary>
    public string[] locations
    {
        // A component may be stored in several locations.
        get => GetMember<string[]>();
        set => SetMember(value);
    }
}
