using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Azure storage account.
/// </summary>
public class azureStorageAccount : entity
{
    /// <summary>
    /// Account name (xtest1).
    /// </summary>
    [AnrSet]
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Location of the VM (westeurope).
    /// </summary>
    public string location { get => GetMember<string>("location"); set => SetMember(value, "location"); }

    /// <summary>
    /// Resource group (res1).
    /// </summary>
    public string resourceGroupName { get => GetMember<string>("resourceGroupName"); set => SetMember(value, "resourceGroupName"); }

    /// <summary>
    /// Access key list.
    /// </summary>
    [Confidential]
    public accessKey[] keys { get => GetMember<accessKey[]>("keys"); set => SetMember(value, "keys"); }

}
