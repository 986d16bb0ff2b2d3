using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Cloud geographic location.
/// </summary>
public class cloudLocation : entity
{
    /// <summary>
    /// Region name
    /// </summary>
    [Computed, AnrSet]
    public string displayName { get => GetMember<string>("displayName"); set => SetMember(value, "displayName"); }

    /// <summary>
    /// Location name
    /// </summary>
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }
}
