/*
 * Assembles license metadata for an installation and returns it as a LicenseMeta with three forms:
 * Full, Short and Key. Full is a JSON array of one-key GraphObject sections, in order Server,
 * Counters, one Tenant per tenant, one Domain per domain, Installation and, when a key exists,
 * License. Short is a semicolon-joined line of the host, abbreviated counters, tenant names and
 * domain names. The license counters and the per-system counters are read once and shared by the
 * sections that use them. Counter lookups log a warning and return null or empty on failure, so
 * missing data makes the output smaller instead of failing the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Licensing
{
    /// <summary>
    /// The fields hold only injected services and are set once in the constructor, so every call
    /// queries the request service again and nothing is cached between calls.
    /// </summary>
    public class LicenseMetaService : ILicenseMetaService
    {
        private readonly ILog logger;
        private readonly IJsonSerializer jsonSerializer;
        private readonly IRequestService requestService;
        private readonly IOfficeLicenseService officeLicenseService;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly ILicenseReader licenseReader;

        public LicenseMetaService(ILog logger, IRequestService requestService, IDatabaseMetadata databaseMetadata,
            ILicenseReader licenseReader, IJsonSerializer jsonSerializer, IOfficeLicenseService officeLicenseService)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.jsonSerializer = jsonSerializer;
            this.officeLicenseService = officeLicenseService;
            this.databaseMetadata = databaseMetadata;
            this.licenseReader = licenseReader;
        }

        public async Task<string> GetHostAsync()
        {
            var root = await requestService.GetAsync("root");

            // hostName is preferred; systemId is used only when hostName is null, so an empty
            // hostName string is still returned.
            return root.Get<string>("hostName") ?? root.Get<string>("systemId");
        }

        public async Task<string> GetTokenAsync()
        {
            // For example, a systemId of "ab-12" gives "21ba": the dash is dropped and the
            // remaining characters are reversed.
            var systemId = await GetSystemIdAsync();

            // Return reversed string of only letters and digits...
            return new string(systemId.Where(item => char.IsLetterOrDigit(item)).Reverse().ToArray());
        }

        public DateTime GetInstallationDateTime()
        {
            return databaseMetadata.GetInstallationDateTime();
        }

        public async Task<string> GetKeyAsync()
        {
            // Only the licenseData field is requested; subscriptions without a string value are
            // skipped before any of them is read.
            var licenses = await requestService.SearchAllAsync(GraphPath.Subscriptions, new[] { "licenseData" });

            var licenseKeys = licenses.Select(item => item.Get("licenseData") as string).Where(item => item != null);

            foreach (var licenseRaw in licenseKeys)
            {
                // The first subscription whose data the reader turns into non-null bytes wins, and
                // those bytes are returned as Base64; if none qualifies the result is null.
                var license = licenseReader.ReadKey(licenseRaw);

                if (license != null)
                {
                    return Convert.ToBase64String(license);
                }
            }

            return null;
        }

        public async Task<LicenseMeta> GetMetadataAsync()
        {
            // The counters are read first because userCounters feeds both the Counters section and
            // Short, and systemCounters is reused for every tenant and domain section.
            var userCounters = await GetLicenseCounterValuesAsync();

            var systemCounters = await GetSystemCountersAsync();

            var key = await GetKeyAsync();

            // The list order is the order of the items in the serialized JSON array, so Server
            // always comes first.
            var fullMetaItems = new List<GraphObject>
            {
                await BuildServerMetaItemAsync()
            };

            fullMetaItems.Add(BuildCountersMetaItem(userCounters));

            // The tenant and domain lists are each queried once here and reused for Short below,
            // so Full and Short name the same objects.
            var tenants = await requestService.SearchAllAsync(GraphPath.MsGraphTenants);

            foreach (var tenant in tenants)
            {
                fullMetaItems.Add(await BuildTenantMetaItemAsync(tenant, systemCounters));
            }

            var domains = await requestService.SearchAllAsync(GraphPath.MsAdDomains);

            foreach (var domain in domains)
            {
                fullMetaItems.Add(BuildDomainMetaItem(domain, systemCounters));
            }

            fullMetaItems.Add(await BuildInstallationMetaItemAsync());

            // The License section is added only when GetKeyAsync found a readable key.
            if (key != null)
            {
                fullMetaItems.Add(BuildLicenseKeyMetaItem(key));
            }

            var shortMeta = new List<string>
            {
                await GetHostAsync()
            };

            shortMeta.AddRange(BuildShortLicenseCountersMeta(userCounters));
            shortMeta.AddRange(tenants.Select(item => $"@{item.GetName()}"));
            shortMeta.AddRange(domains.Select(item => item.GetName()));

            return new LicenseMeta
            {
                Full = jsonSerializer.Serialize(fullMetaItems.Where(item => item != null).ToArray(), true),
                Short = string.Join(";", shortMeta),
                Key = key
            };
        }

        public async Task<GraphObject> GetLicenseCounterAsync()
        {
            try
            {
                // The filter selects the license counter object; any exception is logged and
                // turned into a null result.
                var licenseCounterFilter = new FilterOption(@"objectType eq 'cyverex.graph.licenseCounter'");

                return await requestService.SearchFirstAsync(GraphPath.Counters, options: new[] { licenseCounterFilter });
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retrieve counters", ex);
            }

            return null;
        }

        public async Task<IEnumerable<longCounterValue>> GetLicenseCounterValuesAsync()
        {
            try
            {
                var systemCounter = await GetLicenseCounterAsync();

                // If the counter is missing, the null-conditional calls leave both collections
                // null and the method returns an empty array.
                var totals = systemCounter?.GetAsGraphCollection("totals");
                var systemCounters = systemCounter?.GetAsGraphCollection("managedSystemsStats");

                if (totals != null && systemCounters != null)
                {
                    var licenseCounters = new List<longCounterValue>(totals.Select(item => item.ToDerivedType<longCounterValue>()));

                    // When totals has no AD Enabled Users entry, one is added by summing that
                    // entry across all managed systems; for example, systems reporting 3 and 4
                    // give 7. If no system reports it, the sum is 0 and an entry with count 0 is
                    // still added.
                    if (!licenseCounters.Any(x => x.name == "AD Enabled Users"))
                    {
                        var adUsers = systemCounters
                            .Select(item => item.ToDerivedType<longCounterValue>())
                            .Where(item => item.name == "AD Enabled Users")
                            .Sum(item => item.count);

                        licenseCounters.Add(new longCounterValue
                        {
                            name = "AD Enabled Users",
                            count = adUsers
                        });
                    }

                    return licenseCounters;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retrieve counters", ex);
            }

            return Array.Empty<longCounterValue>();
        }

        public async Task<IEnumerable<managedSystemObjects>> GetSystemCountersAsync()
        {
            try
            {
                var licenseCounterFilter = new FilterOption(@"objectType eq 'cyverex.graph.protectedItemsCounter'");
                var systemCounter = await requestService.SearchFirstAsync(GraphPath.Counters, options: new[] { licenseCounterFilter });

                var objectsPerSystem = systemCounter?.GetAsGraphCollection("objectsPerSystem");

                // An empty objectsPerSystem collection is treated the same as a missing one, and
                // both return an empty array.
                if (objectsPerSystem != null && objectsPerSystem.Any())
                {
#nullable disable
                    return objectsPerSystem.Select(item => item.ToDerivedType<managedSystemObjects>()).ToArray();
#nullable enable
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retrieve system counters", ex);
            }

            return Array.Empty<managedSystemObjects>();
        }

        /// <summary>
        /// Builds the same Tenant sections as GetMetadataAsync, but it runs its own tenant query.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> BuildTenantMetaItemsAsync(IEnumerable<managedSystemObjects> systemCounters)
        {
            var metaItems = new List<GraphObject>();
            var tenants = await requestService.SearchAllAsync(GraphPath.MsGraphTenants);

            foreach (var tenant in tenants)
            {
                metaItems.Add(await BuildTenantMetaItemAsync(tenant, systemCounters));
            }

            return metaItems;
        }

        private async Task<GraphObject> BuildTenantMetaItemAsync(GraphObject tenant, IEnumerable<managedSystemObjects> systemCounters)
        {
            var metaItem = new GraphObject();
            // The name is set before the license lookup, so the section keeps at least Name and
            // system counters when the office license service throws.
            metaItem.Set("Name", tenant.GetName(), false);

            try
            {
                var licenses = await officeLicenseService.GetLicensesAsync(tenant.GetId());

                foreach (var license in licenses.Licenses)
                {
                    // Each license becomes a property named after the license, with the value
                    // "enabled\consumed"; for example, 10 enabled and 7 consumed give "10\7".
                    metaItem.Set(license.Name, $"{license.Enabled}\\{license.Consumed}", false);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to collect license meta", ex);
            }

            BuildSystemCountersMeta(metaItem, tenant.GetId(), systemCounters);

            var tenantMetaItem = new GraphObject();
            // The wrapping makes each array item look like {"Tenant": {...}}, and the other
            // builders follow the same shape.
            tenantMetaItem.Set("Tenant", metaItem, false);

            return tenantMetaItem;
        }

        private GraphObject BuildCountersMetaItem(IEnumerable<longCounterValue> licenseCounters)
        {
            var countersMetaItem = new GraphObject();

            foreach (var item in licenseCounters)
            {
                // Each counter name becomes a property of the Counters section, with its count as
                // the value.
                countersMetaItem.Set(item.name, item.count, false);
            }

            var metaItem = new GraphObject();
            metaItem.Set("Counters", countersMetaItem, false);

            return metaItem;
        }

        private GraphObject BuildDomainMetaItem(GraphObject domain, IEnumerable<managedSystemObjects> systemCounters)
        {
            var metaItem = new GraphObject();
            metaItem.Set("Name", domain.GetName(), false);

            // A domain gets object counts only when a per-system counter has a systemId that
            // matches the domain id.
            BuildSystemCountersMeta(metaItem, domain.GetId(), systemCounters);

            var domainMetaItem = new GraphObject();
            domainMetaItem.Set("Domain", metaItem, false);

            return domainMetaItem;
        }

        private async Task<GraphObject> BuildServerMetaItemAsync()
        {
            // The version is the ProductVersion of the file that holds the executing assembly.
            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

            var metaItem = new GraphObject();
            metaItem.Set("Name", await GetHostAsync(), false);
            metaItem.Set("IP", "{requestip}", false);
            metaItem.Set("ProductVersion", version.ToString(), false);

            var serverMetaItem = new GraphObject();
            serverMetaItem.Set("Server", metaItem, false);

            return serverMetaItem;
        }

        private async Task<GraphObject> BuildInstallationMetaItemAsync()
        {
            var metaItem = new GraphObject();

            metaItem.Set("Id", databaseMetadata.GetInstallationId(), false);
            metaItem.Set("SystemId", await GetSystemIdAsync(), false);
            // Created is converted to UTC and formatted with quoted literal separators, giving the
            // form yyyy-MM-ddTHH:mm:ss.fffZ.
            metaItem.Set("Created", this.GetInstallationDateTime().ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), false);
            // Changed is the time the metadata is built, so it differs on every call.
            metaItem.Set("Changed", DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), false);

            var installationMetaItem = new GraphObject();
            installationMetaItem.Set("Installation", metaItem, false);

            return installationMetaItem;
        }

        private GraphObject BuildLicenseKeyMetaItem(string key)
        {
            var metaItem = new GraphObject();

            metaItem.Set("Key", key, false);

            var licenseMetaItem = new GraphObject();
            licenseMetaItem.Set("License", metaItem, false);

            return licenseMetaItem;
        }

        private void BuildSystemCountersMeta(GraphObject systemMeta, string id, IEnumerable<managedSystemObjects> systemCounters)
        {
            // Only the first matching counter is used; with no match, systemMeta is left
            // unchanged.
            var systemCounter = systemCounters.FirstOrDefault(item => item.systemId.IsIdEqual(id));

            if (systemCounter != null)
            {
                var objects = systemCounter.GetAsGraphCollection("objects");

                if (objects != null && objects.Any())
                {
                    foreach (var counter in objects)
                    {
                        // Each object's name becomes a property and its count is copied as stored,
                        // without conversion.
                        systemMeta.Set(counter.Get<string>("name"), counter.Get("count"), false);
                    }
                }
            }
        }

        private IEnumerable<string> BuildShortLicenseCountersMeta(IEnumerable<longCounterValue> licenseCounters)
        {
            // Only the three known counter names are mapped to short codes, and any other counter
            // is dropped; for example, AD Enabled Users with a count of 12 gives "AD=12".
            return licenseCounters.Select(item =>
            {
                switch (item.name)
                {
                    case "Hybrid or Cloud Users":
                        return $"HU={item.count}";
                    case "Non-Hybrid Users":
                        return $"NH={item.count}";
                    case "AD Enabled Users":
                        return $"AD={item.count}";
                }

                return null;
            }).Where(cntr => cntr != null);
        }

        /// <summary>
        /// Each system becomes a bracketed entry and the entries are joined with no separator; for
        /// example, system "S" with objects a=1 and b=2 gives "[S:a=1;b=2]", a name without objects
        /// gives "[S]", and a system with neither contributes nothing.
        /// </summary>
        private string BuildShortSystemCountersMeta(IEnumerable<managedSystemObjects> systemCounters)
        {
            return string.Join(string.Empty, systemCounters.Select(systemCounter =>
            {
                var metaEntry = (systemCounter.Get("systemName") as string) ?? string.Empty;

                var objects = systemCounter.GetAsGraphCollection("objects");

                if (objects != null && objects.Any())
                {
                    // When the system name is missing but objects exist, the entry starts with the
                    // colon, as in "[:a=1]".
                    metaEntry = string.Join(":", new[] { metaEntry, string.Join(";", objects.Select(item => $"{item.Get("name")}={item.Get("count")}"))});
                }

                if (!string.IsNullOrEmpty(metaEntry))
                {
                    return $"[{metaEntry}]";
                }

                return string.Empty;
            }));
        }

        public async Task<string> GetSystemIdAsync()
        {
            // The root object is fetched again here rather than shared with GetHostAsync, so each
            // call makes its own request.
            var root = await requestService.GetAsync("root");

            return root.Get<string>("systemId");
        }
    }
}
