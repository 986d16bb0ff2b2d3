/*
 * Drives product updates: notifications, check-update alerts, scheduling and cancelling, the
 * download folder, picking update time slots and removing old packages.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Plugins;

public interface IProductUpdateService
{
    Task InitAsync(IWellknownPlugins plugins);

    Task<bool> UpdateNotifications(productUpdateSettings settings = null);

    Task SetCheckUpdateNotification(checkUpdateState state, string message, Schema.Contracts.severity severity = Schema.Contracts.severity.low);

    /// <summary>
    /// ProductUpdatePolicy passes DateTime.MinValue for an immediate update and otherwise a UTC
    /// time at least one minute ahead.
    /// </summary>
    Task ScheduleUpdate(DateTime time);

    Task CancelUpdate();

    Task UpdateDownloadFolderAsync(string path);

    DateTime GetNextAvailableTime(productUpdateSettings settings, DateTime? from = null, TimeSpan? allowance = null);

    DateTime AllocateUpdateTime(productUpdateSettings settings);

    void CleanupOldPackages(productUpdateSettings settings);
}
