namespace Cyverex.ServiceManager.Schema.Contracts.Models.UI;

using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;

/// <summary>
/// Stores a client settings node.
/// </summary>
public class interfaceSettings : directoryObject
{
    /// <summary>
    /// Gets or sets the data.
    /// </summary>
    public string data
    {
        // Data is an opaque string; its format is not checked here, and version tracks its
        // revision.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the version.
    /// </summary>
    public int version
    {
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the template identifier.
    /// </summary>
    public string templateId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the licensing tiers.
    /// </summary>
    public licenseTier[] licensingTiers
    {
        // Licensing tiers for which this setting applies; null or empty means no tier is listed.
        get => GetMember<licenseTier[]>();
        set => SetMember(value);
    }
}
