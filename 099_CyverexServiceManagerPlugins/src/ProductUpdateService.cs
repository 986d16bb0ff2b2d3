/*
 * Manages the product's self-update cycle: it keeps the stored update settings in step with the
 * running version, raises or clears the alerts for new, installed or scheduled versions, and runs
 * or schedules the upgrade as a tagged PowerShell task through ProductUpdater. InitAsync must run
 * first: it stores the plugins that UpdateDownloadFolderAsync needs, reconciles the settings with
 * the installation history, and prunes old downloaded packages. ScheduleUpdate and CancelUpdate
 * change updateStatus, and UpdateNotifications turns that status into a single alert kept under
 * NewProductVersionAlertTag. GetNextAvailableTime picks a random start time inside the configured
 * weekly availability windows.
 */
namespace Cyverex.ServiceManager.Plugins;

using System;
using System.Collections.Generic;
using System.IO;
using Ensure.That;
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.Plugins.Loader;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.OData.Edm;

public class ProductUpdateService : IProductUpdateService
{
    private const string NewProductVersionAlertTag = "NewProductVersionAlert";
    private const string CheckingProductUpdatesAlertTag = "CheckingProductUpdatesAlert";
    private const string ScheduledTaskIdTag = "TaskId";
    private const string ScheduledTaskTypeTag = "TaskType";
    /// <summary>
    /// ScheduledTaskTypeTag with this value is the one tag that ScheduleUpdate, CancelUpdate and
    /// GetScheduledUpdateResults all use to find the update's scheduled tasks, so these must stay
    /// in step.
    /// </summary>
    private const string ScheduledTaskTypeValue = "DaltatorGuardianUpdateTask";
    /// <summary>
    /// Name of the monitor variable that UpdateDownloadFolderAsync sets to the expanded download
    /// folder.
    /// </summary>
    private const string DownloadFolderVariable = "PRODUCTUPDATE_DOWNLOADFOLDER";

    private readonly IRequestService _requestService;
    private readonly ILog _logger;
    private readonly IApplication _application;
    private readonly ISystemAlertsService _alertService;
    private readonly IAlertActionsBuilder _alertActionsBuilder;
    private readonly ProductUpdater _productUpdater;
    private readonly IProductInstallationHistoryService _installHistoryService;
    private readonly IFileSystemService _fsService;
    private readonly IApplicationStateControl _applicationStateControl;
    /// <summary>
    /// Not readonly because it is only assigned in InitAsync, so UpdateDownloadFolderAsync must not
    /// run before InitAsync.
    /// </summary>
    private IWellknownPlugins _plugins;
    /// <summary>
    /// Supplies the random minute offset in GetNextAvailableTime.
    /// </summary>
    private readonly Random _rnd;
    private readonly ITimeZones _timezones;

    public ProductUpdateService(
        IRequestService requestService,
        IApplication application,
        ISystemAlertsService alertService,
        IAlertActionsBuilder alertActionsBuilder,
        IProductInstallationHistoryService installHistoryService,
        IFileSystemService fsService,
        IApplicationStateControl applicationStateControl,
        ITimeZones timzones,
        ILog logger)
    {
        _requestService = requestService;
        _application = application;
        _logger = logger;
        _alertService = alertService;
        _alertActionsBuilder = alertActionsBuilder;
        _installHistoryService = installHistoryService;
        _fsService = fsService;
        _applicationStateControl = applicationStateControl;
        // The long tick count is cast to int, which keeps only its low 32 bits for the seed.
        _rnd = new Random((int)DateTime.Now.Ticks);
        _productUpdater = new ProductUpdater(_logger);
        _timezones = timzones;
    }

    public async Task InitAsync(IWellknownPlugins plugins)
    {
        _plugins = plugins;

        // Settings come first because their downloadFolder feeds the next two steps.
        var settings = await this.CreateSettingsEntity();
        // Needs _plugins, which is why the assignment above comes before this call.
        await this.UpdateDownloadFolderAsync(settings.downloadFolder);
        this.CleanupOldPackages(settings);
    }

    public void CleanupOldPackages(productUpdateSettings settings)
    {
        try
        {
            // The stored folder may hold variables such as %ProgramData%, so it is expanded before
            // any file system call.
            var downloadFolder = Environment.ExpandEnvironmentVariables(settings.downloadFolder);
            _fsService.CreateFolder(downloadFolder, false);
            // The pattern matches installer names with an underscore, a four-part dotted version
            // and another underscore before the .exe extension.
            var updatePackages = _fsService.EnumFiles(downloadFolder, "*_*.*.*.*_*.exe").ToArray();
            // Removes all but the last three files, in the order EnumFiles returns them; with
            // three or fewer files the loop does not run, and with five it removes indices 0 and
            // 1.
            for (var i = 0; i < updatePackages.Length - 3; ++i)
            {
                _fsService.RemoveFile(updatePackages[i]);
            }
        }
        catch (Exception e)
        {
            // Cleanup failures are only logged, so InitAsync still completes.
            _logger.Error("Failed to cleanup old packages from " + settings.downloadFolder, e);
        }
    }

    /// <summary>
    /// Returns the stored settings after reconciling them with the running version, in one of three
    /// ways: it creates defaults on first run, finishes an upgrade when the version has changed, or
    /// otherwise asks the history service to clean up a stale upgrade.
    /// </summary>
    private async Task<productUpdateSettings> CreateSettingsEntity()
    {
        var thisProductVersion = _application.Version.ToString();
        var settings = await _requestService
            .TryGetAsync<productUpdateSettings>(GraphPath.ProductUpdateSettings)
            .ConfigureAwait(false);

        if (settings == null)
        {
            // The defaults only inform about new versions and allow updates every day between
            // 01:00 and 05:00.
            settings = new productUpdateSettings
            {
                id = "94879ed3-98d2-4769-8be2-1d24abf97179",
                name = Messages.ProductUpdate_SettingName,
                description = Messages.ProductUpdate_SettingDescription,
                currentVersion = thisProductVersion,
                updateStatus = productUpdateStatus.upToDate,
                newVersionAction = productUpdateNewVersionAction.inform,
                categories = new[] { new objectCategory { name = "ServiceSettingType", value = "System" } },
                downloadFolder = @"%ProgramData%\Cyverex Software\Guardian\updates",
                installationLogsFolder = @"%ProgramData%\Cyverex Software\Guardian\Installation Logs",
                version = 1,
                availability = new[]
                {
                    new availabilitySchedule
                    {
                        days = new[]
                        {
                            dayOfWeek.sunday,
                            dayOfWeek.monday,
                            dayOfWeek.tuesday,
                            dayOfWeek.wednesday,
                            dayOfWeek.thursday,
                            dayOfWeek.friday,
                            dayOfWeek.saturday,
                        },
                        startTime = new TimeOfDay(1, 0, 0, 0), // 01:00
                        endTime = new TimeOfDay(5, 0, 0, 0), // 05:00
                    },
                },
            };

            await _requestService.CreateAsync(GraphPath.ProductUpdateSettings, settings).ConfigureAwait(false);
            // The settings are stored before the initial installation is recorded, so the history
            // service sees an existing settings object.
            await _installHistoryService.InitialInstallation(settings).ConfigureAwait(false);
        }
        else if (settings.currentVersion != thisProductVersion)
        {
            // The running version is set as the available version before FinishUpgrade, so the
            // history service sees the version that was installed as the upgrade target.
            settings.availableVersion = thisProductVersion;

            await _installHistoryService.FinishUpgrade(settings).ConfigureAwait(false);

            var patch = new GraphObject();
            patch.Set("currentVersion", thisProductVersion);
            // The third argument writes availableVersion as an explicit null, so the stored value
            // is cleared rather than left unchanged.
            patch.Set("availableVersion", null, true);
            patch.Set("updateStatus", productUpdateStatus.upToDate);
            await _requestService.UpdateNoResponseAsync(GraphPath.ProductUpdateSettings, patch).ConfigureAwait(false);
            // Merging the patch keeps this in-memory copy the same as the stored one, so InitAsync
            // works with the updated values.
            settings.Merge(patch);
        }
        else
        {
            // Same version and existing settings: the result of the tagged update task is passed
            // in so a leftover upgrade record can be closed.
            await _installHistoryService.CleanupStaleUpgradeIfAny(settings, this.GetScheduledUpdateResults()).ConfigureAwait(false);
        }

        return settings;
    }

    /// <summary>
    /// At most one alert is kept under NewProductVersionAlertTag: an active one with the same
    /// subject, severity and dismissable flag is kept as it is, and any other active one is
    /// dismissed before the new one is created.
    /// </summary>
    private async Task RaiseAlertAsync(string title, alertAction[] actions, severity severity, bool dismissable)
    {
        var current = await _alertService.GetLastActiveAsync(NewProductVersionAlertTag).ConfigureAwait(false);

        // Verify if we already have the same alert published (and no duplicate it)
        if (current != null)
        {
            // Actions are not compared, so a change in actions alone does not replace the alert.
            if (current.subject == title && current.severity == severity && current.dismissable == dismissable)
            {
                // nothing to do. Alert already raised with same title
                return;
            }

            await _alertService.DismissByMetaAsync(NewProductVersionAlertTag).ConfigureAwait(false);
        }

        // raise the new alert.
        await _alertService.CreateAsync(
                title,
                actions,
                severity,
                dismissable,
                NewProductVersionAlertTag)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true when a version alert was raised or kept for the status; for
    /// upToDateCancelSynced it dismisses the version alert and returns false, like any other
    /// status.
    /// </summary>
    public async Task<bool> UpdateNotifications(productUpdateSettings settings = null)
    {
        if (settings == null)
        {
            settings = await _requestService
                .GetAsync<productUpdateSettings>(GraphPath.ProductUpdateSettings)
                .ConfigureAwait(false);
        }

        switch (settings.updateStatus)
        {
            case productUpdateStatus.upToDate:
                // With no whatsNew link the alert has no actions.
                var whatsNew = string.IsNullOrEmpty(settings.whatsNew)
                    ? null
                    : _alertActionsBuilder.BuildExternalLink(settings.whatsNew, Messages.ProductUpdate_WhatsNew);

                await this.RaiseAlertAsync(
                    Messages.ProductUpdate_ProductUpdated,
                    whatsNew,
                    severity.informational,
                    true)
                    .ConfigureAwait(false);

                return true;
            case productUpdateStatus.newVersionAvailable:
                var title = string.Format(Messages.ProductUpdate_NewVersion, settings.currentVersion, settings.availableVersion);
                var checkUpdatePath = GraphPath.Build(
                    GraphPath.ProductUpdateSettings,
                    "cyverex.graph.productUpdateSettings",
                    "cyverex.graph.updateNow");

                var scheduleUpdatePath = GraphPath.Build(
                    GraphPath.ProductUpdateSettings,
                    "cyverex.graph.productUpdateSettings",
                    "cyverex.graph.scheduleUpdate");

                // Gives a whatsNew link plus graph actions that update now or schedule the update,
                // the first two marked primary.
                var newVersionActions = new[]
                {
                    new alertAction
                    {
                        type = alertActionType.externalLink,
                        path = settings.whatsNew,
                        text = Messages.ProductUpdate_WhatsNew,
                        primary = true,
                    },
                    new alertAction
                    {
                        type = alertActionType.action,
                        path = checkUpdatePath,
                        text = Messages.ProductUpdate_UpdateNow,
                        primary = true,
                    },
                    new alertAction
                    {
                        type = alertActionType.action,
                        path = scheduleUpdatePath,
                        text = Messages.ProductUpdate_ScheduleUpdate,
                    },
                };

                await this.RaiseAlertAsync(title, newVersionActions, severity.high, false).ConfigureAwait(false);

                return true;
            case productUpdateStatus.productUpdateScheduled:
                // Relies on scheduledAt having a value whenever the status is
                // productUpdateScheduled, which ScheduleUpdate sets together.
                var scheduledTitle = string.Format(Messages.ProductUpdate_UpdateScheduled, this.GetUpdateTime(settings.scheduledAt.Value));
                await this.RaiseAlertAsync(
                        scheduledTitle,
                        _alertActionsBuilder.BuildExternalLink(settings.whatsNew, Messages.ProductUpdate_WhatsNew)
                            .Concat(_alertActionsBuilder.BuildGraphReference(GraphPath.ProductUpdateSettings, Messages.ProductUpdate_ConfigureUpgrade))
                            .ToArray(),
                        severity.informational,
                        true)
                    .ConfigureAwait(false);

                return true;
            case productUpdateStatus.upToDateCancelSynced:
                await _alertService.DismissByMetaAsync(NewProductVersionAlertTag).ConfigureAwait(false);
                break;
        }

        return false;
    }

    /// <summary>
    /// Start always writes the progress alert; progress only updates an alert that already exists,
    /// so late progress messages do not recreate one that is gone. Any other state ends the check.
    /// </summary>
    public async Task SetCheckUpdateNotification(checkUpdateState state, string message, severity severity = severity.informational)
    {
        if (state == checkUpdateState.start ||
            (state == checkUpdateState.progress && await this.checkUpdatesAlert() != null))
        {
            await this.SetCheckUpdateAlert(message, severity).ConfigureAwait(false);
        }
        else
        {
            var newVersionAlertRaised = false;
            var settings = await _requestService
                .GetAsync<productUpdateSettings>(GraphPath.ProductUpdateSettings)
                .ConfigureAwait(false);

            // An upToDate status is skipped here, so ending a check does not raise the
            // product-updated alert.
            if (settings.updateStatus != productUpdateStatus.upToDate)
            {
                newVersionAlertRaised = await this.UpdateNotifications(settings).ConfigureAwait(false);
            }

            var alert = await this.checkUpdatesAlert().ConfigureAwait(false);
            // With no version alert raised, an existing check alert is rewritten with the final
            // message only when its severity is not informational; an informational one is left
            // alone. In every other case the check alert is dismissed.
            if (!newVersionAlertRaised && alert != null)
            {
                if (alert.severity != severity.informational)
                {
                    await this.SetCheckUpdateAlert(message, severity).ConfigureAwait(false);
                }
            }
            else
            {
                await _alertService.DismissByMetaAsync(CheckingProductUpdatesAlertTag).ConfigureAwait(false);
            }

            // Replaces the metadata of whatever alert GetLastAsync returns for the check tag with
            // a fresh GUID, and stops once the lookup by that tag returns null.
            while ((alert = await this.checkUpdatesAlert().ConfigureAwait(false)) != null)
            {
                var metadataPatch = new GraphObject();
                metadataPatch.Set("metadata", Guid.NewGuid().ToString());
                await _requestService.UpdateNoResponseAsync(
                    alert.objectPath,
                    metadataPatch).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Any task with the update type tag is deleted first, before the settings are checked.
    /// </summary>
    public async Task ScheduleUpdate(DateTime time)
    {
        _productUpdater.DeleteByTags(new Dictionary<string, string>
        {
            { ScheduledTaskTypeTag, ScheduledTaskTypeValue },
        });

        var settings = await _requestService
                .GetAsync<productUpdateSettings>(GraphPath.ProductUpdateSettings)
                .ConfigureAwait(false);
        // Without an available version there is nothing to install, so the request is refused.
        if (string.IsNullOrEmpty(settings.availableVersion))
        {
            throw new BadRequestException(Errors.ProductUpdate_CannotUpdate_NoNewVersion);
        }

        // The timestamp uses underscores in the time because colons are not allowed in Windows
        // file names; it makes the work folder, result file and log file names unique for each
        // run.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss");
        var assembly = Assembly.GetExecutingAssembly();

        var tempWorkFolder = Environment.ExpandEnvironmentVariables(Path.Combine(settings.downloadFolder, $".update.{timestamp}"));
        var installationLogsFolder = Environment.ExpandEnvironmentVariables(settings.installationLogsFolder);
        var executionResultFilePath = Path.Combine(installationLogsFolder, $"results.{timestamp}.json");
        var logFilePath = Path.Combine(installationLogsFolder, $"logs.{timestamp}.zip");

        _fsService.CreateFolder(tempWorkFolder, false);
        _fsService.CreateFolder(installationLogsFolder, false);

        // create task taskParams
        var script =
            $"$packagePath = '{settings.packagePath.Replace("'", "''")}'{Environment.NewLine}" +
            $"$resultFilePath = '{executionResultFilePath.Replace("'", "''")}'{Environment.NewLine}" +
            $"$logsFilePath = '{logFilePath.Replace("'", "''")}'{Environment.NewLine}" +
            $"$tempFolderPath = '{tempWorkFolder.Replace("'", "''")}'{Environment.NewLine}" +
            $"{ResourceUtils.GetResourceAsString(assembly, "Resources/ProductUpdateTask.ps1")}";

        // The random TaskId tells runs apart, while the type tag is what later lookups and
        // deletions match on.
        var taskParams = new UpdateSettings
        {
            Name = Messages.UpdateScheduledTask_Name.SafeFormat(settings.availableVersion),
            Description = Messages.UpdateScheduledTask_Description,
            Author = Messages.UpdateScheduledTask_Author,
            Script = script,
            WorkingFolder = tempWorkFolder,
            MaxDuration = TimeSpan.FromHours(3),
            Tags = new Dictionary<string, string>
            {
                { ScheduledTaskIdTag, Guid.NewGuid().ToString() },
                { ScheduledTaskTypeTag, ScheduledTaskTypeValue },
            },
        };

        // The upgrade is recorded in the history before the task starts, with the file paths it
        // will use for results and logs.
        await _installHistoryService.StartUpgrade(
                settings,
                executionResultFilePath,
                logFilePath,
                tempWorkFolder,
                time)
            .ConfigureAwait(false);

        // DateTime.MinValue means "run immediately". The service is put into Upgrade mode with a
        // message before the upgrade starts.
        if (time == DateTime.MinValue)
        {
            // Here the settings are not patched to productUpdateScheduled; the service mode and
            // message change before the updater starts.
            await _applicationStateControl.SetModeAsync(ApplicationOperatingMode.Upgrade).ConfigureAwait(false);
            await _applicationStateControl.SetStateMessageAsync(Messages.Service_ProductUpgrade).ConfigureAwait(false);

            _productUpdater.Start(taskParams);
        }
        else
        {
            // schedule task
            _productUpdater.Start(
                time.ToLocalTime(),
                taskParams);

            var patch = new GraphObject();
            patch.Set("updateStatus", productUpdateStatus.productUpdateScheduled);
            // scheduledAt is stored as passed, not converted, and UpdateNotifications later shows
            // it through GetUpdateTime.
            patch.Set("scheduledAt", time);

            await _requestService.UpdateNoResponseAsync(GraphPath.ProductUpdateSettings, patch).ConfigureAwait(false);
        }
    }

    public async Task CancelUpdate()
    {
        // Deletes the tasks with the update type tag before the status changes.
        _productUpdater.DeleteByTags(new Dictionary<string, string>
        {
            { ScheduledTaskTypeTag, ScheduledTaskTypeValue },
        });

        var patch = new GraphObject();
        // upToDateCancelSynced is the status for which UpdateNotifications dismisses the version
        // alert.
        patch.Set("updateStatus", productUpdateStatus.upToDateCancelSynced);
        // UpdateAsync returns the updated settings, which are passed to CancelUpgrade so the
        // history sees the cancelled status.
        var settings = await _requestService.UpdateAsync<productUpdateSettings>(GraphPath.ProductUpdateSettings, patch)
            .ConfigureAwait(false);

        await _installHistoryService.CancelUpgrade(settings).ConfigureAwait(false);
    }

    private TaskExecutionResult GetScheduledUpdateResults()
    {
        return _productUpdater.GetExecutionResultByTags(
            new Dictionary<string, string>
            {
                { ScheduledTaskTypeTag, ScheduledTaskTypeValue },
            });
    }

    private string GetUpdateTime(DateTime scheduledAt)
    {
        var timeZone = _timezones.GetCurrent().displayName;
        // The f format gives the full date with short time, followed by the current time zone's
        // display name.
        return $"{scheduledAt.ToLocalTime():f} ({timeZone})";
    }

    public async Task UpdateDownloadFolderAsync(string path)
    {
        await _plugins.Monitor
            .SetVariableAsync(DownloadFolderVariable, Environment.ExpandEnvironmentVariables(path))
            .ConfigureAwait(false);
    }

    public DateTime AllocateUpdateTime(productUpdateSettings settings)
    {
        // Uses local time as the start and keeps 30 minutes free at the end of each window.
        return this.GetNextAvailableTime(settings, DateTime.Now, TimeSpan.FromMinutes(30));
    }

    public DateTime GetNextAvailableTime(productUpdateSettings settings, DateTime? from = null, TimeSpan? allowance = null)
    {
        var now = from ?? DateTime.UtcNow;

        // Each schedule is expanded into per-day windows, each window gives its next start time,
        // and the earliest one wins. A null availability makes the whole result null.
        var availabilityInformation = settings.availability
            ?.SelectMany(x => ExpandDaysOfWeek(x, allowance))
            .Select(x => this.GetNextAvailableTime(x, now))
            .Min();

        // A null result fails this comparison, so it becomes DateTime.MinValue, the value
        // ScheduleUpdate treats as run immediately.
        availabilityInformation = availabilityInformation < DateTime.MaxValue
            ? availabilityInformation
            : DateTime.MinValue;

        _logger.Debug($"Calculated next availability time as {availabilityInformation}");
        return availabilityInformation.Value;
    }

    /// <summary>
    /// Yields one window per listed day. A missing end time, or one equal to the start, means the
    /// whole day; the allowance is taken from the end, and a day whose window is then empty is
    /// skipped.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(DayOfWeek dayOfWeek, TimeSpan startTime, TimeSpan endTime)> ExpandDaysOfWeek(
        availabilitySchedule availability,
        TimeSpan? allowance = null)
    {
        if (((weeklySchedule)availability).days != null)
        {
            foreach (var day in ((weeklySchedule)availability).days)
            {
                var (startAt, endAt) = availability.endTime != null && availability.endTime != ((weeklySchedule)availability).startTime
                    ? (startTime: ((weeklySchedule)availability).startTime.Ticks, endTime: availability.endTime!.Value.Ticks)
                    : (TimeSpan.Zero.Ticks, TimeSpan.FromDays(1).Ticks);

                // For example, 01:00–05:00 with a 30 minute allowance becomes 01:00–04:30, while a
                // 5 hour allowance leaves no window and the day is dropped.
                endAt -= (allowance ?? TimeSpan.Zero).Ticks;

                if (startAt < endAt)
                {
                    // The schedule's day value is mapped to System.DayOfWeek by its name, ignoring
                    // case.
                    yield return (dayOfWeek: Enum.Parse<DayOfWeek>(day.ToString(), true), startTime: new TimeSpan(startAt), endTime: new TimeSpan(endAt));
                }
            }
        }
    }

    /// <summary>
    /// Finds the next day matching the window, then adds a random whole number of minutes in [0,
    /// window length) to the window start.
    /// </summary>
    private DateTime GetNextAvailableTime((DayOfWeek dayOfWeek, TimeSpan startTime, TimeSpan endTime) availability, DateTime now)
    {
        var (day, start, end) = availability;
        // Adding 7 keeps the result from going negative: for Monday (1) seen from Friday (5) it is
        // (7+1-5)%7 = 3 days.
        var daysToAdd = ((7 + (int)day) - (int)now.DayOfWeek) % 7;

        if (daysToAdd == 0)
        {
            var timeOfDay = now.TimeOfDay;

            // On the same day, a window that has already ended moves to the next week; if the
            // window has started, the start is moved to now so the result is not in the past.
            if (timeOfDay > end)
            {
                daysToAdd = 7; // go to next week
            }
            else if (timeOfDay > start)
            {
                start = timeOfDay;
            }
        }

        // For example, a 01:00–04:30 window at 02:00 the same day has start 02:00 and 150 minutes,
        // so the result is 02:00 plus 0 to 149 minutes; a zero-length span always adds 0.
        return now.Date.AddDays(daysToAdd) + start + TimeSpan.FromMinutes(_rnd.Next((int)(end - start).TotalMinutes));
    }

    private async Task SetCheckUpdateAlert(string message, severity severity)
    {
        var actions = _alertActionsBuilder.BuildGraphReference(GraphPath.ProductUpdateSettings, Messages.Alerting_ClickForDetails, false);
        // Uses create-or-update with the check tag, so repeated progress messages update one
        // dismissable, auto-hiding alert rather than adding new ones.
        await _alertService.CreateOrUpdateAsync(
                message,
                actions,
                severity,
                true,
                CheckingProductUpdatesAlertTag,
                autoHide: true)
            .ConfigureAwait(false);
    }

    private Task<systemAlert> checkUpdatesAlert()
    {
        // Returns the last alert with the check tag, not only an active one, unlike the lookup in
        // RaiseAlertAsync.
        return _alertService.GetLastAsync(CheckingProductUpdatesAlertTag);
    }
}
