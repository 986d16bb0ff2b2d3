using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Resource group.
/// </summary>
public class azureResourceGroup : entity
{
    /// <summary>
    /// Resource group (k1).
    /// </summary>
    [AnrSet]
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Location (westeurope).
    /// </summary>
    public string location { get => GetMember<string>("location"); set => SetMember(value, "location"); }
}
