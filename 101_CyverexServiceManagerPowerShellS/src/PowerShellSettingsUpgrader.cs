/*
 * Adds a "ServiceSettingType" category with value "Advanced" to a stored service-settings record.
 * UpgradeAsync runs this step only for versions below 111. The step reads the record through the
 * request service and writes it back only when that category name is absent, so a repeated run
 * leaves the record unchanged.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.PowerShell.Settings
{
    public sealed class PowerShellSettingsUpgrader : IContractUpgrader
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        public PowerShellSettingsUpgrader(IRequestService requestService, ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;
        }

        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            // For example, version 110 runs the step, while 111 or higher skips it.
            if (currentVersion < 111)
            {
                await UpgradeVersion110Async();
                currentVersion = 111;
            }
        }

        private async Task UpgradeVersion110Async()
        {
            var platformSettings = await requestService.TryGetAsync(GraphPath.Build(GraphPath.ServiceSettings, "5FDB2CBF-3AC6-4BB3-A493-6E6E8B0C1EE2")).ConfigureAwait(false);
            // When the lookup returns null, nothing is written.
            if (platformSettings != null)
            {
                // A record with no categories yields an empty array, so the written list then
                // holds only the new entry.
                var categories = platformSettings.Get<objectCategory[]>("categories", new objectCategory[] { });
                if (!categories.Select(x => x.name).Contains("ServiceSettingType"))
                {
                    logger.Info("Upgrading PowerShell settings");
                    // The update object carries only the categories field, and it keeps the
                    // existing categories by appending the new one to them.
                    var settings = new GraphObject();
                    settings.Set("categories", categories.Concat(new[]
                    {
                        new objectCategory
                        {
                            name = "ServiceSettingType",
                            value = "Advanced",
                        }
                    }).ToArray(), false);
                    await requestService.UpdateAsync(GraphPath.Build(GraphPath.ServiceSettings, "5FDB2CBF-3AC6-4BB3-A493-6E6E8B0C1EE2"), settings).ConfigureAwait(false);
                }
            }
        }
    }
}
