/*
 * Keeps the reporting settings object stored at a fixed id under the service settings path, and
 * checks updates to it. Reads go through a cached AsyncLazy, so the store is read once until
 * ReloadAsync replaces the cache. GetSettingAsync yields null while nothing is stored. At
 * initialization the service writes defaults if no settings exist, or moves an older stored
 * version forward. ValidateUpdateAsync fills empty fields of an incoming update with defaults,
 * creates any folder the update names and enforces the record-count range.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualStudio.Threading;
using log4net;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents a concrete <see cref="ISettingsService" /> implemention for reporting.
/// </summary>
public class SettingsService : ISettingsService, IInitializationTask
{
    // %programdata%\Cyverex Software\Guardian\Reports
    private const string defaultReportPath = "%programdata%\\Cyverex Software\\Guardian\\Reports";
    /// <summary>
    /// Like the report path, this is passed through Environment.ExpandEnvironmentVariables before
    /// use, so %programdata% becomes the machine's program data folder.
    /// </summary>
    private const string defaultExportPath = "%programdata%\\Cyverex Software\\Guardian\\Export";
    /// <summary>
    /// Used in new default settings, and when patching stored settings older than version 1.
    /// </summary>
    private const int defaultMaxReportcount = 50_000;
    /// <summary>
    /// Upper bound for maxReportRecordCount accepted by ValidateUpdateAsync; the lower bound is 1.
    /// </summary>
    private const int maxAllowedMaxReportcount = 500_000;
    /// <summary>
    /// Fixed id of the single settings object; ReadSettingAsync and InitSettingsAsync both address
    /// it under GraphPath.ServiceSettings.
    /// </summary>
    private const string settingsId = "44AEB08D-1887-4C9B-8548-CA4A24C191CF";
    private const string settingsDataTypeName = "cyverex.graph.reportingSettings";
    private readonly IAnnotationHelper annotationHelper;

    /// <summary>
    /// Not readonly, because ReloadAsync swaps in a new instance; callers that already got the old
    /// one keep its value.
    /// </summary>
    private AsyncLazy<reportingSettings> currentSettings;
    private readonly IFileSystemService directoryService;
    private readonly IHtmlTemplates htmlTemplates;
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly ISchema schema;
    private readonly ITimeZones timeZones;

    /// <summary>
    ///     Initialize an instance of <see cref="SettingsService" />.
    /// </summary>
    /// <param name="timeZones">The instance of <see cref="ITimeZones" />.</param>
    /// <param name="requestService">The instance of <see cref="IRequestService" />.</param>
    /// <param name="directoryService">
    ///     The instance of <see cref="IFileSystemService" />.
    /// </param>
    /// <param name="htmlTemplates">
    ///     The instance of <see cref="IHtmlTemplates" />.
    /// </param>
    /// <param name="annotationHelper">The instance of <see cref="IAnnotationHelper" />.</param>
    /// <param name="schema">The instance of <see cref="ISchema" />. </param>
    /// <param name="logger">The instance of <see cref="ILog" />.</param>
    public SettingsService(ITimeZones timeZones, IRequestService requestService, IFileSystemService directoryService,
        IHtmlTemplates htmlTemplates, IAnnotationHelper annotationHelper, ISchema schema, ILog logger)
    {
        this.logger = logger;
        this.schema = schema;
        this.timeZones = timeZones;
        this.htmlTemplates = htmlTemplates;
        this.directoryService = directoryService;
        this.requestService = requestService;
        this.annotationHelper = annotationHelper;
        // Nothing is read here: the first GetSettingAsync call starts ReadSettingAsync, and later
        // calls share its result.
        currentSettings = new AsyncLazy<reportingSettings>(() => ReadSettingAsync());
    }

    /// <inheritdoc />
    public Task<reportingSettings?> GetSettingAsync()
    {
        return currentSettings.GetValueAsync();
    }

    /// <inheritdoc />
    public async Task ValidateUpdateAsync(GraphObject update)
    {
        // Each block runs only for a field the update sets, so a partial update leaves the other
        // settings alone.
        if (update.IsValueSet(nameof(reportingSettings.htmlReportTemplate)))
        {
            var htmlTemplate = update.Get<string>(nameof(reportingSettings.htmlReportTemplate));
            // An empty template name is replaced by the default template name; any other name is
            // passed to htmlTemplates.ValidateAsync.
            if (string.IsNullOrEmpty(htmlTemplate))
                update.Set(nameof(reportingSettings.htmlReportTemplate),
                    await htmlTemplates.GetDefaultNameAsync());
            else
                await htmlTemplates.ValidateAsync(htmlTemplate);
        }

        if (update.IsValueSet(nameof(reportingSettings.reportTimeZone)))
        {
            var timeZone = update.Get<string>(nameof(reportingSettings.reportTimeZone));
            // An empty value becomes the current time zone's display name; otherwise the name is
            // looked up with timeZones.Get and the result is discarded.
            if (string.IsNullOrEmpty(timeZone))
                update.Set(nameof(reportingSettings.reportTimeZone), timeZones.GetCurrent().displayName);
            else
                timeZones.Get(timeZone);
        }

        //validate report storage path
        if (update.IsValueSet(nameof(reportingSettings.reportStoragePath)))
        {
            var reportFolder = update.Get<string>(nameof(reportingSettings.reportStoragePath));
            // An empty path falls back to the expanded default report folder. The folder is
            // created before the value is written back into the update.
            if (string.IsNullOrEmpty(reportFolder))
                reportFolder = Environment.ExpandEnvironmentVariables(defaultReportPath);
            directoryService.CreateFolder(reportFolder, true);
            update.Set(nameof(reportingSettings.reportStoragePath), reportFolder!);
        }

        //validate export storage path
        if (update.IsValueSet(nameof(reportingSettings.exportStoragePath)))
        {
            var exportFolder = update.Get<string>(nameof(reportingSettings.exportStoragePath));
            // Handled the same way as the report path, but with the export default.
            if (string.IsNullOrEmpty(exportFolder))
                exportFolder = Environment.ExpandEnvironmentVariables(defaultExportPath);
            directoryService.CreateFolder(exportFolder, true);
            update.Set(nameof(reportingSettings.exportStoragePath), exportFolder);
        }

        //validate maxReportRecordCount, otherwise throw exception
        if (update.IsValueSet(nameof(reportingSettings.maxReportRecordCount)))
        {
            // Get falls back to 0 here, which the range check rejects; for example 0 and 600000
            // both fail, while 1 and 500000 pass.
            var maxReportRecordCount = update.Get(nameof(reportingSettings.maxReportRecordCount), 0);
            if (maxReportRecordCount < 1 || maxReportRecordCount > maxAllowedMaxReportcount)
            {
                // The error message uses the field's annotated display name if there is one,
                // otherwise a beautified form of the property name.
                var fieldDisplayName =
                    annotationHelper.GetDisplayName(settingsDataTypeName,
                        nameof(reportingSettings.maxReportRecordCount))
                    ?? DisplayNameHelper.Beautify(nameof(reportingSettings.maxReportRecordCount));
                var message = string.Format(Resources.Errors.ReportingSettings_InvalidValueRange, fieldDisplayName, 1, maxAllowedMaxReportcount);
                throw new BadRequestException(message);
            }
        }
    }

    /// <inheritdoc />
    public Task ReloadAsync()
    {
        // Replacing the lazy, rather than keeping the old one, makes the next GetSettingAsync read
        // the store again.
        currentSettings = new AsyncLazy<reportingSettings>(() => ReadSettingAsync());
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task InitializeAsync()
    {
        return InitSettingsAsync();
    }

    private async Task<reportingSettings?> ReadSettingAsync()
    {
        // A missing settings object gives null through TryGetAsync; otherwise the result is
        // converted to reportingSettings with the schema.
        var settingsPathSegments = new[] { GraphPath.ServiceSettings, settingsId };
        var setting = await requestService.TryGetAsync(settingsPathSegments);
        return setting?.ToDerivedType<reportingSettings>(schema);
    }

    private async Task<reportingSettings> GetDefaultSettingsAsync()
    {
        // version 1 is the current settings version, which InitSettingsAsync compares with the
        // stored version to decide whether to patch.
        var defaultSettings = new reportingSettings
        {
            id = settingsId,
            name = Resources.Messages.Reporting_SettingName,
            description = Resources.Messages.Reporting_SettingDescription,
            reportTimeZone = timeZones.GetCurrent().displayName,
            htmlReportTemplate = await htmlTemplates.GetDefaultNameAsync(),
            reportStoragePath = Environment.ExpandEnvironmentVariables(defaultReportPath),
            exportStoragePath = Environment.ExpandEnvironmentVariables(defaultExportPath),
            maxReportRecordCount = defaultMaxReportcount,
            version = 1
        };
        return defaultSettings;
    }

    private async Task InitSettingsAsync()
    {
        try
        {
            var defaultSettings = await GetDefaultSettingsAsync();

            var settingsPath = GraphPath.Build(GraphPath.ServiceSettings, settingsId);
            // Goes through the cached lazy, so this may be what starts the first read of the
            // store.
            var existingSetting = await GetSettingAsync();
            if (existingSetting is null)
            {
                // Defaults are written only when nothing is stored; the reload afterwards drops
                // the cached null so that later reads see the new object.
                await requestService.CreateAsync(
                        settingsPath,
                        defaultSettings);
                await ReloadAsync();
                // Folders are created on this first-time path; when a path is changed later,
                // ValidateUpdateAsync creates the folder.
                directoryService.CreateFolder(defaultSettings.reportStoragePath, true);
                directoryService.CreateFolder(defaultSettings.exportStoragePath, true);
                return;
            }

            // Example: stored version 0 against default 1 sends a patch with version 1 and
            // maxReportRecordCount 50000; a stored version of 1 or more sends nothing.
            if (defaultSettings.version > existingSetting.version)
            {
                var patchSetting = new reportingSettings
                {
                    version = defaultSettings.version
                };
                if (existingSetting.version < 1)
                    patchSetting.maxReportRecordCount = defaultSettings.maxReportRecordCount;
                // The patch object carries only version and, for settings older than version 1,
                // the record count; the reload then refreshes the cache.
                await requestService.UpdateAsync(settingsPath, patchSetting, true);
                await ReloadAsync();
            }
        }
        catch (Exception e)
        {
            // Any failure during initialization is logged as a warning and not rethrown, so
            // startup goes on without the settings being created or upgraded.
            logger.Warn(@"Failed to init reporting settings:", e);
        }
    }
}
