/*
 * Keeps one message-logging settings object in memory and keeps it in step with a stored service
 * setting reached through the request service. InitializeAsync reads the stored setting. If it is
 * missing, it creates one with defaults (informational level, enabled); otherwise it writes the
 * loaded copy back. It then reloads through ReconfigureAsync. IsLevelEnabledAsync and
 * GetLevelAsync answer from the cached object alone and make no request. EnableAsync and
 * DisableAsync send an update holding only the disabled flag and replace the cache with the object
 * the update returns.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using log4net;

namespace Cyverex.ServiceManager.Logging
{
    public class MessageLogService : IMessageLogService, IInitializationTask
    {
        private readonly ILog log;
        private readonly IRequestService requestService;
        /// <summary>
        /// Null until ReconfigureAsync or InitializeAsync has run, and null again if the stored
        /// setting cannot be read.
        /// </summary>
        private messageLogSettings settings;
        /// <summary>
        /// Built from the same fixed id that CreateSettingAsync assigns, so the created object and
        /// later reads and updates refer to one setting.
        /// </summary>
        private readonly string settingPath = GraphPath.Build(GraphPath.ServiceSettings, "DB3BDEEE-6D67-4BBC-84A5-F74C6135C410");

        /// <summary>
        /// Initializes an instance of <see cref="MessageLogService"/> class.
        /// </summary>
        public MessageLogService(IRequestService requestService, ILog log)
        {
            this.log = log;
            this.requestService = requestService;
        }

        /// <summary>
        /// Indicates if this task is maintenance compatible or not.
        /// </summary>
        public bool IsMaintenanceCompatible => true;

        public messageLogSettings Settings => settings;

        public async Task ReconfigureAsync()
        {
            settings = await ReadSettingAsync();
        }

        public Task<bool> IsLevelEnabledAsync(severity severity)
        {
            // Before any settings are loaded, every severity is reported as enabled.
            if (settings == null)
                return Task.FromResult(true);

            if (settings.disabled)
                return Task.FromResult(false);

            // Severities whose enum value is below the configured level are filtered out, so the
            // result depends on the declared order of severity.
            if (severity < settings.level)
                return Task.FromResult(false);

            return Task.FromResult(true);
        }

        public Task<severity> GetLevelAsync()
        {
            // none is reported both when no settings are loaded and when logging is disabled.
            if (settings == null || settings.disabled)
                return Task.FromResult(severity.none);

            return Task.FromResult(settings.level);
        }

        public async Task EnableAsync()
        {
            // Requires loaded settings; if neither InitializeAsync nor ReconfigureAsync has set
            // the field, it is null here, and a repeat enable raises a conflict.
            if (!settings.disabled)
                throw new ConflictException(Errors.Logging_AlreadyEnabled);

            // Only disabled is set, and the cache is then replaced with what UpdateAsync returns,
            // not with this partial object.
            var value = new messageLogSettings
            {
                disabled = false
            };

            settings = await requestService.UpdateAsync<messageLogSettings>(settingPath, value);
        }

        public async Task DisableAsync()
        {
            if (settings.disabled)
                throw new ConflictException(Errors.Logging_AlreadyDisabled);

            var value = new messageLogSettings
            {
                disabled = true
            };

            settings = await requestService.UpdateAsync<messageLogSettings>(settingPath, value);
        }

        public async Task InitializeAsync()
        {
            settings = await ReadSettingAsync();
            if(settings == null)
            {
                settings = await CreateSettingAsync();
            }
            else
            {
                // Writes the loaded settings back to the same path unchanged.
                await UpdateStoredSettingAsync(settings);
            }

            // Reads the setting again so the cache holds the stored copy, including after a
            // create, where it replaces the locally built object.
            await ReconfigureAsync();
        }

        public async Task<messageLogSettings> ReadSettingAsync()
        {
            var response = await requestService.TryGetAsync(settingPath);
            // A null response from TryGetAsync yields null settings, which InitializeAsync treats
            // as not yet created.
            return response?.ToDerivedType<messageLogSettings>();
        }

        private async Task<messageLogSettings> CreateSettingAsync()
        {
            var settings = new messageLogSettings
            {
                name = Messages.Config_MessageLoggingName,
                description = Messages.Config_MessageLoggingDescription,
                categories = new objectCategory[]
                {
                    new objectCategory()
                    {
                        name = "ServiceSettingType",
                        value = "System"
                    }
                },
                id = "DB3BDEEE-6D67-4BBC-84A5-F74C6135C410",
                level = severity.informational,
                disabled = false
            };

            // Posted to the settings collection root, not to settingPath; CreateAsync's result is
            // discarded and the local object is returned.
            await requestService.CreateAsync(GraphPath.ServiceSettings, settings);
            return settings;
        }

        private Task UpdateStoredSettingAsync(messageLogSettings settings)
        {
            return requestService.UpdateAsync(settingPath, settings);
        }
    }
}
