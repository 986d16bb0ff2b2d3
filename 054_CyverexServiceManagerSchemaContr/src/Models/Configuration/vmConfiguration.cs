namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Virtual machine configuration.
/// </summary>
public class vmConfiguration : GraphObject
{
    /// <summary>
    /// Configuration name.
    /// </summary>
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Operating system version.
    /// </summary>
    public string osVersion { get => GetMember<string>("osVersion"); set => SetMember(value, "osVersion"); }
}
