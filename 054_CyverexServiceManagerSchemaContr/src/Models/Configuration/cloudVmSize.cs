using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Machine size for selected region.
/// </summary>
public class cloudVmSize : entity
{
    /// <summary>
    /// Size name.
    /// </summary>
    [Computed]
    public string name { get => GetMember<string>("name"); set => SetMember(value, "name"); }

    /// <summary>
    /// Number of CPU cores.
    /// </summary>
    [Computed]
    public int cpu { get => GetMember<int>("cpu"); set => SetMember(value, "cpu"); }

    /// <summary>
    /// Memory in megabytes.
    /// </summary>
    [Computed]
    public int ram { get => GetMember<int>("ram"); set => SetMember(value, "ram"); }

    /// <summary>
    /// Cost of using the machine.
    /// </summary>
    [Computed]
    public string price { get => GetMember<string>("price"); set => SetMember(value, "price"); }
}
