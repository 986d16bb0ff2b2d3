namespace Cyverex.ServiceManager.Schema.Contracts.Models.UI;

using Cyverex.ServiceManager.Schema.Contracts.Extensions;

/// <summary>
/// Stores settings of Dashboard.
/// </summary>
public class dashboardSettings : interfaceSettings
{
    /// <summary>
    /// Initializes a new instance of the <see cref="dashboardSettings"/> class.
    /// </summary>
    public dashboardSettings()
    {
        // Type tag set at construction so serialized settings are recognised as dashboard
        // settings.
        this.SetObjectType("cyverex.graph.dashboardSettings");
    }

    /// <summary>
    /// Gets or sets the settings type.
    /// </summary>
    public dashboardSettingsType type
    {
        get => GetMember<dashboardSettingsType>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the display order.
    /// </summary>
    public int order
    {
        // Display order among dashboard settings; ties are not resolved here.
        get => GetMember<int>();
        set => SetMember(value);
    }
}
