/*
 * Keeps an in-memory copy of the performance-counter settings record, which is read from and
 * written to storage through the request service. InitializeAsync loads the record. It creates the
 * record from defaults when none is stored, or upgrades it when its version is older than the
 * default's. ReconfigureAsync only reloads the record. EnableAsync and DisableAsync send a
 * one-flag update and replace the cached copy with the returned record, so later IsLevelEnabled
 * checks see the new state.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;

namespace Cyverex.ServiceManager.Statistics
{
    public class PerfCounterSettingsService : IPerfCounterSettingsService, IInitializationTask
    {
        private readonly ILog log;
        private readonly IRequestService requestService;
        /// <summary>
        /// Cached record shared by all members; it is null until InitializeAsync or
        /// ReconfigureAsync has run, and ReconfigureAsync sets it to null again if nothing is
        /// stored.
        /// </summary>
        private perfCounterSettings settings;

        #region Constructors

        public PerfCounterSettingsService(IRequestService requestService, ILog log)
        {
            this.log = log;
            this.requestService = requestService;
        }

        #endregion

        #region Properties

        public bool IsMaintenanceCompatible => true;

        public perfCounterSettings Settings => settings;

        #endregion

        #region Methods

        public async Task ReconfigureAsync()
        {
            settings = await ReadSettingAsync();
        }

        /// <summary>
        /// True only when settings are loaded and enabled and the severity is at or above the
        /// configured level.
        /// </summary>
        public bool IsLevelEnabled(severity severity)
        {
            return settings != null && !settings.disabled && severity >= settings.severity;
        }

        public async Task EnableAsync()
        {
            // Reads the cached copy, so the settings must already be loaded; an enable request on
            // already-enabled settings fails with a conflict instead of sending an update.
            if (!settings.disabled)
                throw new ConflictException(Errors.PerfCounters_AlreadyEnabled);

            var toUpdate = new perfCounterSettings
            {
                disabled = false
            };

            // The returned record replaces the cache, so the cached copy matches what storage
            // returned for this update.
            settings = await requestService.UpdateAsync<perfCounterSettings>(GraphPath.PerfCountersSettings, toUpdate);
        }

        public async Task DisableAsync()
        {
            if (settings.disabled)
                throw new ConflictException(Errors.PerfCounters_AlreadyDisabled);

            var toUpdate = new perfCounterSettings
            {
                disabled = true
            };

            settings = await requestService.UpdateAsync<perfCounterSettings>(GraphPath.PerfCountersSettings, toUpdate);
        }

        public async Task InitializeAsync()
        {
            settings = await ReadSettingAsync();
            if (settings == null)
                settings = await CreateSettingAsync();
            else
                settings = await UpdateStoredSettingAsync(settings);
        }

        public async Task<perfCounterSettings> ReadSettingAsync()
        {
            var settings = await requestService.TryGetAsync(GraphPath.PerfCountersSettings);
            // Yields null when nothing is stored at the path, which InitializeAsync treats as the
            // signal to create the record.
            return settings?.ToDerivedType<perfCounterSettings>();
        }

        private async Task<perfCounterSettings> CreateSettingAsync()
        {
            var settings = GetDefaultSettings();
            await requestService.CreateAsync(GraphPath.ServiceSettings, settings);

            return settings;
        }

        private perfCounterSettings GetDefaultSettings()
        {
            // The version set here is the level UpdateStoredSettingAsync upgrades older stored
            // records to, so raising it needs a matching upgrade step there.
            var settings = new perfCounterSettings
            {
                name = Messages.Config_PerfCounterName,
                description = Messages.Config_PerfCounterDescription,
                categories = new objectCategory[]
                {
                    new objectCategory
                    {
                        name = "ServiceSettingType",
                        value = "Advanced"
                    }
                },
                id = "DF5FF469-AA36-4AE4-B2C2-82051AD62CE2",
                disabled = false,
                severity = severity.informational,
                version = 2
            };

            return settings;
        }

        private async Task<perfCounterSettings> UpdateStoredSettingAsync(perfCounterSettings settings)
        {
            var defaultSettings = GetDefaultSettings();
            // Example: a stored record at version 0 is sent version 2, the default severity and
            // the default categories. At version 1 only version and categories are sent. At
            // version 2 or higher no update is sent and the stored copy is returned unchanged.
            if (defaultSettings.version > settings.version)
            {
                var toUpdate = new perfCounterSettings
                {
                    version = defaultSettings.version
                };

                if (settings.version < 1)
                    toUpdate.severity = defaultSettings.severity;

                if (settings.version < 2)
                    toUpdate.categories = defaultSettings.categories;

                await requestService.UpdateAsync(GraphPath.PerfCountersSettings, toUpdate);
                // Rereads the record rather than returning toUpdate, because toUpdate carries only
                // the changed fields.
                return await ReadSettingAsync();
            }
            return settings;
        }
        #endregion
    }
}
