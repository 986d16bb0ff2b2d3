using Cyverex.PolicyManager.Common.License;
using Cyverex.PolicyManager.Common.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManagerUI.Utils
{
    /// <summary>
    /// This class makes resolving licenses easier
    /// It is resolves license identification, external identification and display name
    /// </summary>
    public class LicenseNameResolver
    {
        private readonly LicenseCache licenseCache;

        public LicenseNameResolver(LicenseCache licenseCache)
        {
            this.licenseCache = licenseCache;
        }

        /// <summary>
        /// Each tuple is (Id, StringId, DisplayName). A null cache or licence list gives an empty
        /// sequence, and passing false drops tenant-wide plans.
        /// </summary>
        internal IEnumerable<Tuple<string, string, string>> GetLicenses(bool includeTenantWide = true)
        {
            if (licenseCache?.Licenses == null)
            {
                return new Tuple<string, string, string>[] { };
            }

            // The query is lazy, so it reads the licence list when enumerated, not when this
            // method returns.
            return licenseCache.Licenses.Where(a => includeTenantWide || !a.IsTenantWide)
                .Select(a => new Tuple<string, string, string>(a.Id, a.StringId, a.DisplayName));
        }

        /// <summary>
        /// Collects services across all plans, one entry per service Id. When includeTenantWide is
        /// false, both tenant-wide plans and tenant-wide services are skipped.
        /// </summary>
        internal IEnumerable<Tuple<string, string, string>> GetServices(bool includeTenantWide = true)
        {
            if (licenseCache?.Licenses == null)
            {
                return new Tuple<string, string, string>[] { };
            }

            var services = new List<Tuple<string, string, string>>();
            // Ids are compared ignoring case, so "abc" and "ABC" count as one service. The first
            // plan that lists a service supplies its StringId and display name.
            var includedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Iterate through services and add them to the list
            foreach (var license in licenseCache.Licenses.Where(a => includeTenantWide || !a.IsTenantWide))
            {
                if (license.Services != null)
                {
                    foreach (var service in license.Services.Where(a => includeTenantWide || !a.IsTenantWide))
                    {
                        if (!includedServices.Contains(service.Id))
                        {
                            includedServices.Add(service.Id);
                            services.Add(new Tuple<string, string, string>(service.Id, service.StringId,
                                service.DisplayName));
                        }
                    }
                }
            }

            return services;
        }


        /// <summary>
        /// Check if the service is included into the license plan
        /// </summary>
        /// <param name="licenseId">License plan identifier</param>
        /// <param name="serviceId">Service identifier</param>
        /// <returns></returns>
        internal bool IsServiceWithLicense(string licenseId, string serviceId)
        {
            if (licenseId == null)
            {
                return false;
            }

            if (serviceId == null)
            {
                return false;
            }

            if (licenseCache?.Licenses == null)
            {
                return false;
            }

            // Plan Ids are matched exactly and case-sensitively, unlike the deduplication in
            // GetServices. If Ids repeat, the first matching plan wins.
            var license = licenseCache.Licenses.FirstOrDefault(a => (a.Id == licenseId));

            if (license == null)
            {
                return false;
            }

            var service = license.Services?.FirstOrDefault(a => (a.Id == serviceId));

            return service != null;
        }

        /// <summary>
        /// Get services for particular license plan
        /// </summary>
        /// <param name="licenseId">Identifier of license plan</param>
        /// <returns></returns>
        internal IEnumerable<Tuple<string, string, string>> GetServisesByLicenseId(string licenseId)
        {
            // Returns the plan's services as listed, with no deduplication and no tenant-wide
            // filtering.
            if ((licenseId == null) || (licenseCache?.Licenses == null))
            {
                return new Tuple<string, string, string>[] { };
            }

            var license = licenseCache.Licenses.FirstOrDefault(a => (a.Id == licenseId));

            if ((license == null) || (license.Services == null))
            {
                return new Tuple<string, string, string>[] { };
            }

            // Only services that are included to the license
            return license.Services.Select(a => new Tuple<string, string, string>(a.Id, a.StringId, a.DisplayName));
        }


        /// <summary>
        /// Resolve license plan name
        /// License plan cannot offer deeper info
        /// </summary>
        /// <param name="item">License</param>
        /// <returns>Resolved name</returns>
        public string ResolveLicenseDisplayName(LicenseFilterItem item)
        {
            // A null item throws NullReferenceException; no fallback name is produced.
            return item.DisplayName;
        }
        public string ResolveLicenseDisplayName(LicenseItemActionModel item)
        {
            return item.DisplayName;
        }

        /// <summary>
        /// Resolve service name
        /// </summary>
        /// <param name="item">Service</param>
        /// <returns>Resolved name</returns>
        public string ResolveServiceDisplayName(LicenseFilterItem item)
        {
            return item.DisplayName;
        }

        public string ResolveServiceDisplayName(AppItemActionModel item)
        {
            return item.DisplayName;
        }


        /// <summary>
        /// Check if the service is a default service that is included into all licenses
        /// </summary>
        /// <param name="licenseId">License plan identifier</param>
        /// <param name="serviceId">Service identifier</param>
        /// <returns>True if tenant default service</returns>
        internal bool IsCompanyService(string licenseId, string serviceId)
        {
            if (licenseId == null)
            {
                return false;
            }

            if (serviceId == null)
            {
                return false;
            }

            // Every missing input, plan or service returns false, so false does not tell "not
            // tenant-wide" apart from "not found".
            if (licenseCache?.Licenses == null)
            {
                return false;
            }

            var license = licenseCache.Licenses.FirstOrDefault(a => (a.Id == licenseId));

            if (license == null)
            {
                return false;
            }

            var service = license.Services?.FirstOrDefault(a => (a.Id == serviceId));

            if (service == null)
            {
                return false;
            }

            return service.IsTenantWide;
        }

        /// <summary>
        /// Check if the service is provisioned
        /// </summary>
        /// <param name="licenseId">License plan identifier</param>
        /// <param name="serviceId">Service identifier</param>
        /// <returns>True if provisioned</returns>
        internal bool IsProvisionedService(string licenseId, string serviceId)
        {
            if (licenseId == null)
            {
                return false;
            }

            if (serviceId == null)
            {
                return false;
            }

            if (licenseCache?.Licenses == null)
            {
                return false;
            }

            var license = licenseCache.Licenses.FirstOrDefault(a => (a.Id == licenseId));

            if (license == null)
            {
                return false;
            }

            var service = license.Services?.FirstOrDefault(a => (a.Id == serviceId));

            // Only an exact, case-sensitive "Success" counts; a null status or a missing service
            // gives false.
            return service?.ProvisioningStatus == "Success";
        }
    }
}
