/*
 * Converts a legacy XML license action into a LicenseActionModel and returns it as XML. Each
 * legacy license node is looked up in the injected LicenseCache by its Id; matches become Assign
 * entries, and the rest are logged and dropped. Within a matched license, each legacy service
 * child that maps to a cached, non-tenant-wide service gets the action passed to the constructor,
 * and ProcessDisabledServices then adds each cached service the legacy node does not name, with
 * Ignore. Cached licenses absent from the legacy input get no entry, and OtherLicensesAction and
 * OtherServicesAction are always Ignore.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Licenses;
using Cyverex.PolicyManager.Common.Model;
using System;
using Cyverex.PolicyManager.Common.License;
using LicenseCache = Cyverex.PolicyManager.Common.License.LicenseCache;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class ChangeServicesMigrator
    {
        private readonly ConfigFileRootNode legacyLicenseCache;
        private readonly LicenseCache licenseCache;

        /// <summary>
        /// Action given to every legacy service that matches a non-tenant-wide service of its
        /// license; services found only in the cache get Ignore instead.
        /// </summary>
        private readonly ServiceItemAction serviceItemAction;

        public ChangeServicesMigrator(ConfigFileRootNode legacyLicenseCache, LicenseCache licenseCache, ServiceItemAction serviceItemAction)
        {
            this.legacyLicenseCache = legacyLicenseCache;
            this.licenseCache = licenseCache;
            this.serviceItemAction = serviceItemAction;
        }

        public string Migrate(string input)
        {
            ConfigFileRootNode oldLicenseAction;

            // Blank or whitespace input skips XML parsing and uses a new empty root node instead.
            if (string.IsNullOrWhiteSpace(input))
            {
                // Default action is none because ChangeServicesAction not enabled.
                oldLicenseAction = new ConfigFileRootNode();
            }
            else
            {
                // convert legacy Xml action to new action model
                oldLicenseAction = ConfigFileRootNode.FromXml(input);
            }

            var licenseAction = new LicenseActionModel
            {
                Licenses = new List<LicenseItemActionModel>(),
                OtherLicensesAction = LicenseItemAction.Ignore // Default is none
            };

            if (oldLicenseAction.Children is not null)
            {
                foreach (var oldLicense in oldLicenseAction.Children)
                {
                    // The legacy node Id is compared case-insensitively with the cache's StringId
                    // and the first match wins; a null Licenses list counts as no match, so the
                    // license is logged and dropped.
                    var newLicense = licenseCache.Licenses?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.StringId, oldLicense.Id));
                    if (newLicense is null)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("LicenseActionMigrator.Migrate: License not found by legacy string id: '{0}' name: '{1}'", oldLicense.Id, oldLicense.Name);
                        continue;
                    }

                    var items = new LicenseItemActionModel
                    {
                        Id = newLicense.Id,
                        StringId = newLicense.StringId,
                        Action = LicenseItemAction.Assign, // Default action is Enable
                        DisplayName = newLicense.DisplayName,
                        OtherServicesAction = ServiceItemAction.Ignore, // Default is none
                        Apps = new List<AppItemActionModel>()
                    };
                    var newItems = items;

                    // ProcessDisabledServices runs only inside this branch, so a legacy license
                    // with null children yields an entry with an empty Apps list and no cached
                    // services added.
                    if (oldLicense.Children is not null)
                    {
                        foreach (var oldService in oldLicense.Children)
                        {
                            var newService = newLicense.Services?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.StringId, oldService.Id));
                            if (newService is null)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("LicenseActionMigrator.Migrate: Service not found by legacy string id: '{0}' name: '{1}'", oldService.Id, oldService.Name);
                                continue;
                            }
                            // Tenant-wide services end up with no entry at all: they are skipped
                            // here, and because the legacy license names them,
                            // ProcessDisabledServices skips them too.
                            if (newService.IsTenantWide)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("LicenseActionMigrator.Migrate: Skip service action for tenant service. id: '{0}' name: '{1}'", oldService.Id, oldService.Name);
                                continue;
                            }

                            var item = new AppItemActionModel
                            {
                                Id = newService.Id,
                                StringId = newService.StringId,
                                Action = serviceItemAction,
                                DisplayName = newService.DisplayName,
                            };
                            // A legacy service id that appears twice adds two entries.
                            newItems.Apps.Add(item);
                        }

                        // Runs after the explicit services, so cache-only services follow them in
                        // Apps. Example: cache services A, B, C and legacy children A, C give A
                        // and C with serviceItemAction, then B with Ignore.
                        ProcessDisabledServices(oldLicense, newLicense, newItems, ServiceItemAction.Ignore);
                    }

                    licenseAction.Licenses.Add(newItems);
                }
            }

            return licenseAction.ToXml();
        }

        /// <summary>
        /// Adds an entry with the given action for each cached service of the license whose
        /// StringId matches no legacy child Id (case-insensitive); the parameter shadows the field
        /// of the same name.
        /// </summary>
        private void ProcessDisabledServices(ConfigFileNode oldLicense, LicenseCacheItem newLicense, LicenseItemActionModel licenseAction, ServiceItemAction serviceItemAction)
        {
            if (newLicense.Services is null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ProcessDisabledServices: No services to process.");
                return;
            }

            foreach (var newService in newLicense.Services)
            {
                var newServiceInOldCache = oldLicense.Children?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, newService.StringId));
                if (newServiceInOldCache is not null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("ProcessDisabledServices: Skip processing service from cache. Service is present in license action. Id: '{0}' Name: '{1}'", newServiceInOldCache.Id, newServiceInOldCache.Name);
                    continue;
                }

                PolicyManagerWindowsService.GetLog().Trace("ProcessDisabledServices: Service is not present in license action, so disable it. Id: '{0}' StringId: '{1}' Name: '{2}'", newService.Id, newService.StringId, newService.DisplayName);

                var item = new AppItemActionModel
                {
                    Id = newService.Id,
                    StringId = newService.StringId,
                    Action = serviceItemAction,
                    DisplayName = newService.DisplayName,
                };
                licenseAction.Apps.Add(item);
            }
        }
    }
}
