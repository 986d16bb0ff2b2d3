using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// File share in Azure storage account.
/// </summary>
public class cloudFileShare : entity
{
    /// <summary>
    /// Azure file share.
    /// </summary>
    [AnrSet]
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Storage account name.
    /// </summary>
    public string storageAccountName { get => GetMember<string>("storageAccountName"); set => SetMember(value, "storageAccountName"); }

    /// <summary>
    /// Azure file share path.
    /// </summary>
    [Attributes.System]
    public string path { get => GetMember<string>("path"); set => SetMember(value, "path"); }
}
