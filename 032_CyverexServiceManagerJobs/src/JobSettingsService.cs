/*
 * Keeps the job manager's settings in step between a stored settings record, reached through the
 * request service, and the local configuration file. At startup, InitializeAsync reads the stored
 * record. If there is none, it creates one from built-in defaults; if the record's version is
 * lower than the defaults' version, it overwrites it with the defaults. It then applies the
 * result. ConfigureAsync copies the values onto the injected options object, writes that object
 * under "JobSettings", reloads the file and caches the record for GetAsync. ReconfigureAsync
 * applies caller-supplied settings through the same path.
 */
using System.Threading.Tasks;

using log4net;

using Microsoft.Extensions.Options;

using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;

using Resources = Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// Implementation of a service to handle job manager settings.
    /// </summary>
    public class JobSettingsService : IInitializationTask, IJobSettingsService
    {
        private readonly ILog log;
        private readonly IRequestService requestService;
        /// <summary>
        /// Options value that ConfigureAsync changes in place and then writes back to the
        /// configuration file.
        /// </summary>
        private readonly JobManagerSettings configSettings;
        private readonly IConfigurationFile configurationFile;

        /// <summary>
        /// Null until ConfigureAsync first runs.
        /// </summary>
        private jobManagerSettings currentSettings;

        /// <summary>
        /// Initializes a new instance of <see cref="JobSettingsService"/>.
        /// </summary>
        /// <param name="requestService">The request service.</param>
        /// <param name="configurationFile">The configuration file.</param>
        /// <param name="configSettings">The initial setting when configuring the module.</param>
        /// <param name="log">The logger.</param>
        public JobSettingsService(IRequestService requestService, IConfigurationFile configurationFile, IOptions<JobManagerSettings> configSettings, ILog log)
        {
            this.log = log;
            this.configurationFile = configurationFile;
            this.requestService = requestService;
            this.configSettings = configSettings?.Value;
        }

        /// <summary>
        /// Gets the current job manager settings.
        /// </summary>
        /// <returns>The current job manager settings.</returns>
        public Task<jobManagerSettings> GetAsync()
        {
            // Before any configuration has been applied, this returns a newly built default record
            // rather than the stored one.
            return Task.FromResult(currentSettings ?? GetDefaultSettings());
        }

        /// <summary>
        /// Reconfigures and restarts the job manager with the specified settings.
        /// </summary>
        /// <param name="settings">The new job manager settings.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task ReconfigureAsync(jobManagerSettings settings)
        {
            // The settings are applied as given, with no version or value checks.
            await ConfigureAsync(settings);
        }

        /// <summary>
        /// Called once the service finished initialization.
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public async Task InitializeAsync()
        {
            var settings = await GetSettingAsync();

            // A null result is treated as meaning no record is stored yet.
            if (settings is null)
            {
                settings = await CreateJobManagerSettingAsync();
            }
            else
            {
                settings = await UpdateStoredSettingAsync(settings);
            }

            await ConfigureAsync(settings);
        }

        private Task<jobManagerSettings> GetSettingAsync()
        {
            return requestService.TryGetAsync<jobManagerSettings>(GraphPath.JobManagerSettings);
        }

        private jobManagerSettings GetDefaultSettings()
        {
            // Defaults come from a new JobManagerSettings instance, not the injected one, so
            // values already in the configuration file do not change the defaults.
            var config = new JobManagerSettings();

            // The expiration interval is stored as whole seconds, so 90.7 seconds becomes 90.
            // Version 4 marks this default layout: any stored record with a lower version is
            // overwritten at startup.
            var settings = new jobManagerSettings
            {
                description = Resources.Messages.Jobs_SettingDescription,
                name = Resources.Messages.Jobs_SettingName,
                id = "F6C272E4-75A2-40DB-A083-EF1A845FAD29",
                disabled = false,
                categories = new[] { new objectCategory { name = "ServiceSettingType", value = "System" } },
                continuousJobsFailureRetryDelay = config.ContinuousJobsRetryDelay,
                continuousJobsFailureRetryPeriod = config.ContinuousJobsRetryPeriod,
                useMemoryStorage = config.UseMemoryStorage,
                workersPerCore = config.WorkersPerCore,
                maxWorkers = config.MaxWorkers,
                jobExpirationCheckInterval = (int)config.ExpirationCheckInterval.TotalSeconds,
                executionStatsPeriod = 30,
                version = 4
            };

            return settings;
        }

        private async Task<jobManagerSettings> UpdateStoredSettingAsync(jobManagerSettings settings)
        {
            var defaultSettings = GetDefaultSettings();

            // For example, a stored version 3 is replaced entirely by the defaults, which discards
            // any customized values. A stored version of 4 or higher is kept unchanged.
            if (defaultSettings.version > settings.version)
            {
                settings = await requestService.UpdateAsync<jobManagerSettings>(GraphPath.JobManagerSettings, defaultSettings);
            }

            return settings;
        }

        private Task<jobManagerSettings> CreateJobManagerSettingAsync()
        {
            // The new default record is created under the service settings path.
            return requestService.CreateAsync<jobManagerSettings>(GraphPath.ServiceSettings, GetDefaultSettings());
        }

        private Task ConfigureAsync(jobManagerSettings settings)
        {
            // Only these six values reach the configuration file; executionStatsPeriod and the
            // descriptive fields stay in the cached record only.
            configSettings.ContinuousJobsRetryDelay = settings.continuousJobsFailureRetryDelay;
            configSettings.ContinuousJobsRetryPeriod = settings.continuousJobsFailureRetryPeriod;
            configSettings.ExpirationCheckInterval = System.TimeSpan.FromSeconds(settings.jobExpirationCheckInterval);
            configSettings.MaxWorkers = settings.maxWorkers;
            configSettings.WorkersPerCore = settings.workersPerCore;
            configSettings.UseMemoryStorage = settings.useMemoryStorage;

            // The values are set before Reload so the reload picks up the new values.
            configurationFile.Set("JobSettings", configSettings);
            configurationFile.Reload();

            // The cache is updated only after the file has been written, so GetAsync reflects what
            // was applied.
            currentSettings = settings;

            // All work is synchronous; the Task only satisfies the async callers.
            return Task.CompletedTask;
        }
    }
}
