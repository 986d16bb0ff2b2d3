using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents the file stream location of reports.
/// </summary>
public sealed class ReportStorageLocation : IReportStorageLocation
{
    private readonly ISettingsService settingsService;

    /// <summary>
    ///     Initializes a new instance of the <see cref="ReportStorageLocation" /> class.
    /// </summary>
    /// <param name="settingsService">The instance of <see cref="ISettingsService" /> to use.</param>
    public ReportStorageLocation(ISettingsService settingsService)
    {
        this.settingsService = settingsService;
    }

    /// <inheritdoc />
    public string GetEntityType()
    {
        return "cyverex.graph.report";
    }

    /// <inheritdoc />
    public async Task<string?> GetPathAsync(fileMediaObject mediaObject)
    {
        // Settings are read through the service's cached lazy value, so a path changed elsewhere
        // is seen only after the settings are reloaded.
        var settings = await settingsService.GetSettingAsync();

        if (settings != null)
        {
            // Exported files go to the export folder when one is set; otherwise they fall back to
            // the report folder like any other report.
            var export = mediaObject.Get("exported", false);
            if (export && !string.IsNullOrEmpty(settings.exportStoragePath))
                return settings.exportStoragePath;

            if (!string.IsNullOrEmpty(settings.reportStoragePath))
                return settings.reportStoragePath;
        }

        // Relative fallback used when there are no settings or neither path is set.
        return "Reports";
    }
}
