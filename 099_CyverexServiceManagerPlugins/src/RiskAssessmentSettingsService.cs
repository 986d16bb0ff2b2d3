/*
 * Serves the risk assessment settings object with a lazy cache, falling back to built-in defaults
 * when nothing is stored. InitAsync creates the stored object when it is absent, or fills in
 * fields added in later default versions. GetAsync reads once and caches a non-null result.
 * UpdateStateAsync writes updateState and then clears the cache, so the next GetAsync reads again.
 * ReloadAsync only clears the cache.
 */
#nullable enable
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using log4net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Plugins
{
    public class RiskAssessmentSettingsService : IRiskAssessmentSettingsService, IRiskAssessmentSettings
    {
        private readonly IRequestService requestService;
        /// <summary>
        /// Null means not read yet or invalidated. A read that returns null also leaves it null, so
        /// each GetAsync retries the read until the object exists.
        /// </summary>
        private riskAssessmentSettings? currentSettings;
        private readonly riskAssessmentSettings defaultSettings;
        private readonly ILog logger;

        public RiskAssessmentSettingsService(
            IRequestService requestService,
            ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;
            this.defaultSettings = GetDefault();
        }

        public Task ReloadAsync()
        {
            this.currentSettings = null;
            return Task.CompletedTask;
        }

        public Task InitAsync()
        {
            return PrepareSettingsAsync();
        }

        public async Task UpdateStateAsync(executionState executionState)
        {
            GraphObject delta = new GraphObject();
            delta.Set(nameof(riskAssessmentSettings.updateState), executionState);

            await this.requestService.UpdateNoResponseAsync(GraphPath.RiskSettings, delta, true, ExecutionFlow.Background).ConfigureAwait(false);

            // Clearing the cache here keeps later GetAsync calls from returning the state that was
            // cached before this write.
            await this.ReloadAsync().ConfigureAwait(false);
        }

        public async Task<riskAssessmentSettings?> GetAsync()
        {
            // The read result is cached only when it is non-null. Otherwise the defaults are
            // returned without being cached, so the result is never null even though the return
            // type allows it.
            return (this.currentSettings ??= await this.ReadSettingsAsync().ConfigureAwait(false)) ?? this.defaultSettings;
        }

        /// <summary>
        /// Version 6 is compared with the stored version in PrepareSettingsAsync. Raising it sends
        /// stored objects with a lower version through the upgrade branch, which only sets fields
        /// that have a matching version check.
        /// </summary>
        private static riskAssessmentSettings GetDefault()
        {
            return new riskAssessmentSettings
            {
                id = "803b0f88-49cd-46f9-8d44-9eadc0b3bc86",
                name = Messages.RiskAssessment_SettingName,
                description = Messages.RiskAssessment_SettingDescription,
                detectionRuleMaxResultCount = 50,
                detectionRuleParallelismDegree = 5,
                evidenceMaxObjectCount = 50,
                evidenceMaxCollectionLength = 50,
                categories = new[] { new objectCategory { name = "ServiceSettingType", value = "System" } },
                version = 6
            };
        }

        private async Task PrepareSettingsAsync()
        {
            try
            {
                riskAssessmentSettings defaultSettings = this.defaultSettings;
                riskAssessmentSettings? current = await ReadSettingsAsync().ConfigureAwait(false);

                // create riska assc settings if not exists
                if (current == null)
                {
                    await requestService.CreateAsync(GraphPath.RiskSettings, defaultSettings, ExecutionFlow.Background).ConfigureAwait(false);
                    return;
                }

                // update settings if version mismatch
                if (current.version < defaultSettings.version)
                {
                    GraphObject delta = new GraphObject();
                    delta.Set(nameof(componentSettings.version), defaultSettings.version);

                    if (current.version < 5)
                    {
                        delta.Set(nameof(riskAssessmentSettings.evidenceMaxObjectCount), defaultSettings.evidenceMaxObjectCount);
                    }
                    if (current.version < 6)
                    {
                        delta.Set(nameof(riskAssessmentSettings.evidenceMaxCollectionLength), defaultSettings.evidenceMaxCollectionLength);
                    }

                    await requestService.UpdateAsync(GraphPath.RiskSettings, delta, true, ExecutionFlow.Background).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so InitAsync completes even when the
                // settings object could not be created or upgraded.
                logger.Error($"Failed to create threat assessment settings entity: ", ex);
            }
        }

        private Task<riskAssessmentSettings?> ReadSettingsAsync()
        {
            // Both PrepareSettingsAsync and GetAsync read through this method and treat a null
            // result as "no stored settings".
            return requestService.TryGetAsync<riskAssessmentSettings>(GraphPath.RiskSettings, null, null);
        }
    }
}
