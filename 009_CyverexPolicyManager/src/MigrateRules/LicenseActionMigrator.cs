/*
 * Translates a legacy license XML document into a new license action XML document by matching each
 * legacy entry to the modern license cache through a case-insensitive string id. Migrate walks the
 * legacy licenses and their services. It maps each matched license to Assign or Ignore and each
 * matched service to Enable or Ignore, then ProcessDisabledServices adds Disable entries for
 * cached services the legacy license did not list. ProcessRevokedLicenses then adds Unassign
 * entries, with all cached services disabled, for licenses in the constructor's legacy cache that
 * the input leaves out. Entries that cannot be matched in the modern cache are logged and dropped.
 */
using Cyverex.PolicyManager.Common.License;
using Cyverex.PolicyManager.Common.Model;

namespace Cyverex.PolicyManager.MigrateRules
{
    using System.Collections.Generic;
    using System.Linq;
    using Licenses;
    using LicenseCache = Cyverex.PolicyManager.Common.License.LicenseCache;

    /// <summary>
    /// Converts legacy license file to the new one.
    /// </summary>
    public sealed class LicenseActionMigrator
    {
        /// <summary>
        /// Legacy cache of previously known licenses; it is read only by ProcessRevokedLicenses, to
        /// find licenses the input does not mention.
        /// </summary>
        private readonly ConfigFileRootNode legacyLicenseCache;
        /// <summary>
        /// Modern cache that turns legacy string ids into new ids, string ids and display names for
        /// licenses and their services.
        /// </summary>
        private readonly LicenseCache licenseCache;

        public LicenseActionMigrator(ConfigFileRootNode legacyLicenseCache, LicenseCache licenseCache)
        {
            this.legacyLicenseCache = legacyLicenseCache;
            this.licenseCache = licenseCache;
        }

        /// <summary>
        /// Migrates license file.
        /// </summary>
        /// <param name="input">Licenses as XML string in legacy configuration file.</param>
        /// <returns>Returns XML content of migrated new file.</returns>
        public string Migrate(string input)
        {
            // Convert input string xml to legacy license object model.
            ConfigFileRootNode oldLicensesAction = string.IsNullOrWhiteSpace(input) ? new ConfigFileRootNode() :
                ConfigFileRootNode.FromXml(input);

            // convert legacy licenses to new
            LicenseActionModel newLicensesAction = new LicenseActionModel()
            {
                Licenses = new List<LicenseItemActionModel>(),
                OtherLicensesAction = LicenseItemAction.Unassign
            };
            // This check also covers the root node built for blank input, in which case the result
            // holds only the revoke entries added by ProcessRevokedLicenses.
            if (oldLicensesAction.Children != null)
            {
                foreach (var oldLicense in oldLicensesAction.Children)
                {
                    // The legacy Id is compared to the modern StringId ignoring case, and the
                    // first match wins; if the Licenses collection is null, the result is null and
                    // the license is skipped.
                    LicenseCacheItem newLicense = licenseCache.Licenses?
                        .FirstOrDefault(a => string.Equals(a.StringId, 
                            oldLicense.Id, System.StringComparison.OrdinalIgnoreCase));
                    if (newLicense == null)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(
                            "LicenseActionMigrator.Migrate: License not found by legacy string id: " + 
                            "'{0}' name: '{1}'", oldLicense.Id, oldLicense.Name);
                        continue;
                    }

                    // A legacy Skip flag maps to Ignore; any other license is assigned.
                    LicenseItemAction licenseAction = oldLicense.Skip ? LicenseItemAction.Ignore : 
                        LicenseItemAction.Assign;
                    // Services of this license that are not listed are disabled, both through
                    // OtherServicesAction and through the explicit entries that
                    // ProcessDisabledServices adds.
                    ServiceItemAction disabledServicesAction = ServiceItemAction.Disable;
                    var newLicenseActionModel = new LicenseItemActionModel()
                    {
                        Id = newLicense.Id,
                        StringId = newLicense.StringId,
                        Action = licenseAction,
                        DisplayName = newLicense.DisplayName,
                        OtherServicesAction = disabledServicesAction,
                        Apps = new List<AppItemActionModel>()
                    };


                    // A legacy license with no children gets no service entries at all: Apps stays
                    // empty, ProcessDisabledServices is not called, and only OtherServicesAction
                    // applies.
                    if (oldLicense.Children != null)
                    {
                        // Listed services follow their license: they are enabled when the license
                        // is assigned and ignored when it is skipped.
                        ServiceItemAction serveceItemActionEligible = licenseAction == LicenseItemAction.Assign ?
                            ServiceItemAction.Enable : ServiceItemAction.Ignore;
                        foreach (var oldService in oldLicense.Children)
                        {
                            // Services are looked up only in the matched license's own service
                            // list, so a service id that belongs to another license is not found
                            // here.
                            ServiceCacheItem newService = newLicense.Services?
                            .FirstOrDefault(a => string.Equals(a.StringId, 
                                oldService.Id, System.StringComparison.OrdinalIgnoreCase));
                            if (newService == null)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(
                                "LicenseActionMigrator.Migrate: Service not found by legacy string id: " + 
                                "'{0}' name: '{1}'", oldService.Id, oldService.Name);
                                continue;
                            }

                            var svc = new AppItemActionModel()
                            {
                                Id = newService.Id,
                                StringId = newService.StringId,
                                Action = serveceItemActionEligible,
                                DisplayName = newService.DisplayName
                            };

                            newLicenseActionModel.Apps.Add(svc);
                        }

                        // This runs after the listed services are added, so Apps holds the listed
                        // services first and then the unlisted cached ones. Example: the cache has
                        // services A, B and C, and the legacy license is assigned and lists A, so
                        // Apps becomes A Enable, B Disable, C Disable.
                        ProcessDisabledServices(oldLicense, newLicense, newLicenseActionModel, disabledServicesAction);
                    }

                    newLicensesAction.Licenses.Add(newLicenseActionModel);
                }
            }

            // This must run after the loop, and it compares against the parsed input rather than
            // the built list, so a license that is in the input but missing from the modern cache
            // is still treated as present and is not revoked.
            ProcessRevokedLicenses(newLicensesAction, oldLicensesAction);

            return newLicensesAction.ToXml();
        }

        /// <summary>
        /// Each license is matched twice: first its legacy cache Id against the input's Ids, to see
        /// whether it was handled, and then against the modern StringId, to build the revoke entry.
        /// </summary>
        private void ProcessRevokedLicenses(LicenseActionModel newLicensesAction, ConfigFileRootNode oldLicensesAction)
        {
            // Now process all existing licenses that are not present in license action
            // This should be licenses that admin disabled in applications,
            // so there is no need for syncing them.
            if (this.legacyLicenseCache.Children == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ProcessRevokedLicenses: No licenses to process.");
                return;
            }
            foreach (var oldLicenseCached in this.legacyLicenseCache.Children)
            {
                // If the input has no license children, nothing matches here, so every license in
                // the legacy cache that the modern cache knows is revoked.
                ConfigFileNode licenseAction = oldLicensesAction.Children?.FirstOrDefault(a =>
                    string.Equals(a.Id, oldLicenseCached.Id, System.StringComparison.OrdinalIgnoreCase));
                if (licenseAction != null)
                {
                    // License action is present for the license.
                    // Skip this license, as it was processed bellow.
                    PolicyManagerWindowsService.GetLog().Trace(
                        "ProcessRevokedLicenses: Skip processing license from cache. License is present in license action. " +
                        "Id: '{0}' Name: '{1}'", oldLicenseCached.Id, oldLicenseCached.Name);
                    continue;
                }

                // License is not present in license action, find from license cache
                LicenseCacheItem newLicenseCached = this.licenseCache.Licenses?.FirstOrDefault(
                    a => string.Equals(a.StringId, oldLicenseCached.Id, System.StringComparison.OrdinalIgnoreCase));

                // A license that is no longer in the modern cache has no new id to refer to, so it
                // cannot be revoked and is skipped.
                if (newLicenseCached == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace(
                        "ProcessRevokedLicenses: License action is revoke but it is " +
                        "not present in modern license cache. Id: '{0}' name: '{1}'", oldLicenseCached.Id, oldLicenseCached.Name);
                    continue;
                }

                // Add license action for it to revoke the license.
                PolicyManagerWindowsService.GetLog().Trace(
                    "ProcessRevokedLicenses: License is not present in license action, so revoke it. Id: '{0}' name: '{1}'",
                    oldLicenseCached.Id, oldLicenseCached.Name);

                var newLicenseAction = new LicenseItemActionModel()
                {
                    Id = newLicenseCached.Id,
                    StringId = newLicenseCached.StringId,
                    Action = LicenseItemAction.Unassign,
                    DisplayName = newLicenseCached.DisplayName,
                    OtherServicesAction = ServiceItemAction.Disable,
                    Apps = new List<AppItemActionModel>()
                };

                // Every cached service of a revoked license gets an explicit Disable entry, in
                // addition to OtherServicesAction being Disable.
                if (newLicenseCached.Services != null)
                {
                    foreach (var newServiceCached in newLicenseCached.Services)
                    {
                        // Revoke all services
                        ServiceItemAction serveceItemActionEligible = ServiceItemAction.Disable;

                        var svc = new AppItemActionModel()
                        {
                            Id = newServiceCached.Id,
                            StringId = newServiceCached.StringId,
                            Action = serveceItemActionEligible,
                            DisplayName = newServiceCached.DisplayName
                        };

                        newLicenseAction.Apps.Add(svc);
                    }
                }

                newLicensesAction.Licenses.Add(newLicenseAction);
            }
        }

        /// <summary>
        /// Process services that were not active during playbook run.
        /// </summary>
        /// <param name="oldLicense">Legacy license items.</param>
        /// <param name="newLicense">New license cache.</param>
        /// <param name="licenseAction">New license action.</param>
        /// <param name="serviceItemAction">Action to set for each found service.</param>
        private void ProcessDisabledServices(ConfigFileNode oldLicense, LicenseCacheItem newLicense,
            LicenseItemActionModel licenseAction, ServiceItemAction serviceItemAction)
        {
            // With no cached services there is nothing to add, and Apps keeps only the listed
            // services.
            if (newLicense.Services == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ProcessDisabledServices: No services to process.");
                return;
            }
            foreach (var newService in newLicense.Services)
            {
                // A cached service counts as listed when some child of the legacy license has its
                // StringId as Id, ignoring case. This is the same test Migrate uses, so a service
                // already added there is not added a second time.
                ConfigFileNode activeService = oldLicense.Children?.FirstOrDefault(a =>
                    string.Equals(a.Id, newService.StringId, System.StringComparison.OrdinalIgnoreCase));

                if (activeService != null)
                {
                    // Service is active.
                    // It should be managed by license action.
                    // Skip processing it.
                    PolicyManagerWindowsService.GetLog().Trace("ProcessDisabledServices: Skip processing service from cache. " + 
                        "Service is present in license action. Id: '{0}' Name: '{1}'", activeService.Id, activeService.Name);
                    continue;
                }

                PolicyManagerWindowsService.GetLog().Trace(
                    "ProcessDisabledServices: Service is not present in license action, so disable it. Id: '{0}' StringId: '{1}' Name: '{2}'",
                    newService.Id, newService.StringId, newService.DisplayName);

                // Service is not active.
                // Applies distinct action to the service.
                var model = new AppItemActionModel()
                {
                    Id = newService.Id,
                    StringId = newService.StringId,
                    Action = serviceItemAction,
                    DisplayName = newService.DisplayName
                };

                // Unlisted services go after the listed ones in Apps, in the order of the cache.
                licenseAction.Apps.Add(model);
            }
        }
    }
}
