/*
 * Handles plugin loader events, acting only on the plugin named "product". Update-operation events
 * stamp the last check time on the product update settings or raise check-for-updates
 * notifications. A package event that brings a newer downloaded version records it, its package
 * path and release-notes link in the settings. It then either reschedules an update that was
 * already scheduled, or schedules one automatically when the settings ask for it or the license is
 * a trial. Old packages are cleaned up after every non-removed product package event.
 */
using System.Threading.Tasks;

using Newtonsoft.Json;

using log4net;

using Cyverex.Plugins.Common;
using Cyverex.Plugins.Loader;

using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Jobs.Contracts;
using Res = Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;

namespace Cyverex.ServiceManager.Plugins
{
    /// <summary>
    /// Product update plugin change listener
    /// </summary>
    class ProductUpdatePluginListener : PluginUpdateListenerBase
    {
        private readonly ILog _logger;
        private readonly IRequestService _requestService;
        private readonly IProductUpdateService _updateService;

        private readonly ILicenseCheck _licenseCheck;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProductUpdatePluginListener(IRequestService requestService, IProductUpdateService updateService, ILicenseCheck licenseCheck, ILog logger)
        {
            _logger = logger;
            _requestService = requestService;
            _updateService = updateService;
            _licenseCheck = licenseCheck;
        }

        /// <summary>
        /// Overriden to detected update operations in progress
        /// </summary>
        /// <param name="plugin">Plugin name</param>
        /// <param name="kind">Update operation kind</param>
        /// <param name="details">Optional details</param>
        public override async Task OnUpdateOperation(string plugin, updateOperationKind kind, string details = null)
        {
            // Plugin names compare case-insensitively, so "Product" also matches.
            if (!plugin.Equals("product", System.StringComparison.InvariantCultureIgnoreCase)) {
                return;
            }

            // Each kind maps to one action; operation kinds not listed here are ignored.
            if (kind == updateOperationKind.Started) {
                var patch = new GraphObject();
                patch.Set("lastCheckUpdateTime", System.DateTime.UtcNow);

                await _requestService.UpdateNoResponseAsync(GraphPath.ProductUpdateSettings, patch, patch: true);
            }
            else if (kind == updateOperationKind.DownloadStarted) {
                await _updateService.SetCheckUpdateNotification(
                    checkUpdateState.progress, Res.Messages.ProductUpdate_CheckForUpdatesDownloadStartAlert);
            }
            else if (kind == updateOperationKind.DownloadError) {
                await _updateService.SetCheckUpdateNotification(
                    checkUpdateState.progress,
                    Res.Messages.ProductUpdate_CheckForUpdatesDownloadFailedAlert.SafeFormat(details), severity.error);
            }
            else if (kind == updateOperationKind.Finished) {
                await _updateService.SetCheckUpdateNotification(
                    checkUpdateState.finish, Res.Messages.ProductUpdate_CheckForUpdatesCompletedAlert, severity.success);
            }
        }

        /// <summary>
        /// Plugin update notification handler
        /// </summary>
        public override async Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription descr)
        {
            // Removal events and other plugins are ignored; any other kind for the product goes
            // on.
            if (kind == PluginUpdateKind.Removed || !name.Equals("product", System.StringComparison.InvariantCultureIgnoreCase)) {
                return;
            }

            _logger.Info($"Product package notification received. Kind = {kind}, New version = {descr.Version}");

            var settings = await _requestService.GetAsync<productUpdateSettings>(GraphPath.ProductUpdateSettings);
            string newVersion = descr.Version.ToString();

            // The System.Version constructor throws when the stored currentVersion is null or not
            // a valid version string, which ends the handler.
            var currentVersion = new System.Version(settings.currentVersion);
            if (kind == PluginUpdateKind.Added && descr.Version < currentVersion) {
                // Raising an older added package's version to the current one makes the
                // newer-version test below false, so nothing is recorded or scheduled; e.g.
                // current 2.1 and added 2.0 becomes 2.1, and 2.1 < 2.1 fails.
                descr.Version = currentVersion; // This prevent overwriting files if the same version is installed
            }

            // Needs both a strictly newer version and a downloaded package path.
            if (currentVersion < descr.Version && !string.IsNullOrEmpty(descr.DownloadedPackagePath)) {
                var patch = new GraphObject();
                patch.Set("availableVersion", newVersion);
                patch.Set("packagePath", descr.DownloadedPackagePath);

                if (descr.Data != null && descr.Data.TryGetValue("whatsNew", out var whatsNew) && !string.IsNullOrEmpty(whatsNew)) {
                    // whatsNew and newVersion are the first two arguments to the link resource.
                    var whatsNewLink = Res.Messages.ProductUpdate_WhatsNewLink.SafeFormat(whatsNew, newVersion);

                    patch.Set("whatsNew", whatsNew);
                    patch.Set("whatsNewLink", whatsNewLink);
                }

                // Status becomes available when it was up to date.
                if (settings.updateStatus == productUpdateStatus.upToDate) {
                    // Other statuses, such as an already scheduled update, are left as they are.
                    patch.Set("updateStatus", productUpdateStatus.newVersionAvailable);
                }

                await _requestService.UpdateNoResponseAsync(GraphPath.ProductUpdateSettings, patch, patch: true);

                // Status and scheduledAt come from the settings read before the patch; an existing
                // schedule is re-issued at its same time after availableVersion was updated, and
                // it takes priority over automatic scheduling.
                if (settings.updateStatus == productUpdateStatus.productUpdateScheduled && settings.scheduledAt != null) {
                    _logger.Info($"Rescheduling update to a newer version {newVersion} at {settings.scheduledAt}");
                    await _updateService.ScheduleUpdate(settings.scheduledAt.Value);
                }
                else if (settings.newVersionAction == productUpdateNewVersionAction.schedule || await ShouldForceUpdateAsync()) {
                    // A DateTime.MinValue result is treated as no available slot; any other time
                    // is converted to UTC before scheduling.
                    var installTime = _updateService.AllocateUpdateTime(settings);
                    if (installTime != System.DateTime.MinValue) {
                        _logger.Info($"Automatically scheduling product update at: {installTime}");
                        await _updateService.ScheduleUpdate(installTime.ToUniversalTime());
                    }
                    else {
                        _logger.Warn("Availability slots are not configured. Cannot automatically schedule product update");
                    }
                }

                // Applies the same patch to the local settings copy before it is passed to
                // CleanupOldPackages.
                settings.Merge(patch);
            }

            // Runs for every non-removed product event, including ones where no newer version was
            // recorded.
            _updateService.CleanupOldPackages(settings);
        }

        private async Task<bool> ShouldForceUpdateAsync()
        {
            // Only a trial subscription forces an update; every other type returns false.
            var type = await _licenseCheck.GetTypeAsync();
            if (type == subscriptionType.trial)
                return true;
            else
                return false;
        }
    }
}
