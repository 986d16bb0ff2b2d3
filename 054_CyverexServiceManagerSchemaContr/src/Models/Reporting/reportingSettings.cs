using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

/// <summary>
/// Default category places these settings under the system service settings.
/// </summary>
[DefaultCategory("ServiceSettingType", "System")]
public class reportingSettings : componentSettings
{
    public reportingSettings()
    {
        this.SetObjectType("cyverex.graph.reportingSettings");
    }

    /// <summary>
    /// Gets or sets the HTML report template.
    /// </summary>
    /// <value>
    /// The HTML report template.
    /// </value>
    public string htmlReportTemplate
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets name of the report time zone.
    /// </summary>
    /// <value>
    /// The name of the report time zone.
    /// </value>
    public string reportTimeZone
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the report storage path.
    /// </summary>
    /// <value>
    /// The report storage path.
    /// </value>
    public string reportStoragePath
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the export storage path.
    /// </summary>
    /// <value>
    /// The export storage path.
    /// </value>
    public string exportStoragePath
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the maximum reportRecord count.
    /// </summary>
    /// <value>
    /// The maximum reportRecord count.
    /// </value>
    public int maxReportRecordCount
    {
        get => GetMember<int>();
        set => this.SetMember(value);
    }
}
