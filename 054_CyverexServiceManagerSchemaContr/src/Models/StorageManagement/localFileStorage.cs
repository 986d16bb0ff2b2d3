namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

/// <summary>
/// Represents a local storage which locates on the same host as the application.
/// </summary>
public class localFileStorage : fileStorage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="localFileStorage"/> class.
    /// </summary>
    public localFileStorage() : base()
    {
        // Calls the base constructor first, then sets the type tag so the instance is known as
        // local file storage.
        this.objectType = "cyverex.graph.localFileStorage";
    }

    /// <summary>
    /// Gets or sets the host identifier.
    /// </summary>
    public string hostId
    {
        // hostId and host identify the machine holding the storage and should refer to the same
        // host.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the host.
    /// </summary>
    public managedHost host
    {
        get => GetMember<managedHost>();
        set => SetMember(value);
    }
}
