/*
 * Converts a legacy license XML document into a license filter XML document, resolving each legacy
 * license and service against the modern license cache through a case-insensitive string id. Every
 * matched license joins AndLicenses, and every matched service that is not tenant-wide joins
 * EnabledServices. Unmatched entries are logged and skipped. Blank input, or input with no
 * licenses, returns null instead of XML.
 */
using Cyverex.PolicyManager.Common.License;
using Cyverex.PolicyManager.Common.Model;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Licenses;
using LicenseCache = Cyverex.PolicyManager.Common.License.LicenseCache;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// Converts legacy license filter to the new one.
    /// </summary>
    internal sealed class LicenseFilterMigrator
    {
        /// <summary>
        /// Source of new ids, string ids and display names for licenses and services.
        /// </summary>
        private readonly LicenseCache licenseCache;

        internal LicenseFilterMigrator(LicenseCache licenseCache)
        {
            this.licenseCache = licenseCache;

        }

        internal string Migrate(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                // Null rather than XML means there is no filter to migrate.
                return null;
            }

            // Convert input string xml to legacy license object model.
            ConfigFileRootNode oldLicensesAction = ConfigFileRootNode.FromXml(input);
            // Input that parses to an empty license list is treated like blank input.
            if (oldLicensesAction.Children == null || oldLicensesAction.Children.Count == 0)
            {
                return null;
            }

            // convert legacy licenses to new
            LicenseFilterModel newLicensesAction = new LicenseFilterModel()
            {
                AndLicenses = new List<LicenseFilterItem>(),
                EnabledServices = new List<LicenseFilterItem>(),
                AssignmentPath = AssignmentPath.Disabled
            };

            foreach (var oldLicense in oldLicensesAction.Children)
            {
                // The first cached license whose StringId equals the legacy Id, ignoring case, is
                // used; if the Licenses collection is null, the license is skipped.
                LicenseCacheItem newLicense = licenseCache.Licenses?.FirstOrDefault(a => string.Equals(a.StringId
                    , oldLicense.Id, System.StringComparison.OrdinalIgnoreCase));
                if (newLicense == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace(
                        "LicenseFilterMigrator.Migrate: License not found by legacy string id: '{0}' name: '{1}'", oldLicense.Id, oldLicense.Name);
                    continue;
                }

                var licenseItem = new LicenseFilterItem()
                {
                    Id = newLicense.Id,
                    StringId = newLicense.StringId,
                    DisplayName = newLicense.DisplayName
                };
                // The license is added before its services are checked, so it stays in the filter
                // even when none of its services resolve.
                newLicensesAction.AndLicenses.Add(licenseItem);

                if (oldLicense.Children != null && oldLicense.Children.Count > 0)
                {
                    foreach (var oldService in oldLicense.Children)
                    {
                        ServiceCacheItem newService = newLicense.Services?.FirstOrDefault(a =>
                            string.Equals(a.StringId, oldService.Id, System.StringComparison.OrdinalIgnoreCase));
                        if (newService == null)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(
                                "LicenseFilterMigrator.Migrate: Service not found by legacy string id: '{0}' name: '{1}'",
                                oldService.Id, oldService.Name);
                            continue;
                        }

                        // Tenant-wide services are left out of EnabledServices, while their
                        // license stays in AndLicenses.
                        if (newService.IsTenantWide)
                        {
                            PolicyManagerWindowsService.GetLog()
                                .Trace("LicenseFilterMigrator.Migrate: Skip service action for tenant service. id: '{0}' name: '{1}'",
                                oldService.Id, oldService.Name);
                            continue;
                        }

                        var serviceItem = new LicenseFilterItem()
                        {
                            Id = newService.Id,
                            StringId = newService.StringId,
                            DisplayName = newService.DisplayName
                        };
                        // EnabledServices is one flat list for all licenses and does not record
                        // which license each service came from.
                        newLicensesAction.EnabledServices.Add(serviceItem);
                    }
                }
            }

            // If no legacy license resolved, this still returns XML with empty lists and
            // AssignmentPath Disabled, not null.
            return newLicensesAction.ToXml();
        }
    }
}
