namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;


using Attributes = Cyverex.ServiceManager.Schema.Contracts.Attributes;

/// <summary>
/// A managed storage.
/// </summary>
public abstract class managedStorage : Models.Configuration.connectedSystem
{
    /// <summary>
    /// Gets or sets the repository usages.
    /// </summary>
    [Attributes.System]
    public string[] purpose
    {
        // Purpose lists what the repository is used for; several purposes may apply.
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the file system location.
    /// </summary>
    [Attributes.Computed]
    public string location
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the total available capacity.
    /// </summary>
    [Attributes.System]
    public long? capacity
    {
        // Capacity, usedSpace and freeSpace are nullable System values filled by the service; null
        // means not yet measured, not zero.
        get => GetMember<long?>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the used space.
    /// </summary>
    [Attributes.System]
    public long? usedSpace
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the free space.
    /// </summary>
    [Attributes.System]
    public long? freeSpace
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the object storage type.
    /// </summary>
    public storageType type
    {
        // Storage type; awsS3Storage sets it to network in its constructor.
        get => GetMember<storageType>();
        set => SetMember(value);
    }
}
