using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Secret access key.
/// </summary>
public class accessKey : entity
{
    /// <summary>
    /// Key name.
    /// </summary>
    [AnrSet]
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Secret value.
    /// </summary>
    public string value { get => GetMember<string>("value"); set => SetMember(value, "value"); }
}
