/*
 * Builds per-tenant license summaries and friendly names for license SKUs and service plans by
 * combining each tenant's subscribedSkus data, fetched through the request service, with a packed
 * XML metadata file. The XML is parsed once into an XmlDocument and kept in the cache service for
 * four hours. Two id-to-display-name maps are built from that document and cached separately. Name
 * lookups try the map first, then the tenant's own part number or plan name, then the raw GUID,
 * sending a telemetry event for each miss. CreateLicense adds a last fallback to a built-in table
 * of part-number prefixes.
 */
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Office365.Contracts.Models.License;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace Cyverex.ServiceManager.Licensing
{
    public class OfficeLicenseService : IOfficeLicenseService
    {
        private const string FILEPATH_LICENSES = "plugins/office365metadata/licenses.expkg";
        /// <summary>
        /// XPath to the ServicePlan nodes whose skuId attributes decide which SKUs
        /// GetExchangeLicensesAsync keeps.
        /// </summary>
        private const string XMLPATH_EXCHANGESERVICEPLAN = "/OfficeLicenseData/ExchangeOnlineServicePlans/ServicePlan";
        /// <summary>
        /// Fixed key, so every caller of GetCachedLicenseXmlAsync shares one parsed document.
        /// </summary>
        private const string LicensesXmlCacheKey = "LicensesXmlKey";

        private readonly ILog _logger;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Maps part-number prefixes to short names. CreateLicense uses it only when no display
        /// name was found at all. Two spellings of the E4 key map to the same name.
        /// </summary>
        private readonly Dictionary<string, string> _coreNames;
        private readonly IPackedFile _licensesFile;
        private readonly IRequestService _requestService;
        private readonly ITelemetryReporterService _telemetryService;

        public OfficeLicenseService(
            ILog logger,
            IRequestService requestService,
            ICacheService cacheService,
            ITelemetryReporterService telemetryService,
            IFactory<IPackedFile> packedFileFactory)
        {
            _logger = logger;
            _cacheService = cacheService;
            // The packed file is only created here; it is read later, on a cache miss in
            // LoadPackedXmlAsync.
            _licensesFile = packedFileFactory.CreateInstance(new object[] { FILEPATH_LICENSES });
            _requestService = requestService;
            _telemetryService = telemetryService;

            _coreNames = new()
            {
                ["STANDARDPACK"] = "Office E1",
                ["STANDARDWOFFPACK"] = "Office E2",
                ["ENTERPRISEPACK"] = "Office E3",
                ["DEVELOPERPACK"] = "Office E3(DEV)",
                ["DEVELOPERPACK_E5"] = "Office E5(DEV)",
                ["ENTERPRISEWITHSCAL"] = "Office E4",
                ["ENTERPRISEWITH_SCAL"] = "Office E4",
                ["ENTERPRISEPREMIUM"] = "Office E5",
                ["EXCHANGESTANDARD"] = "EO1",
                ["EXCHANGEENTERPRISE"] = "EO2",
                ["SPE_E1"] = "Microsoft E1",
                ["SPE_E2"] = "Microsoft E2",
                ["SPE_E3"] = "Microsoft E3",
                ["SPE_E4"] = "Microsoft E4",
                ["SPE_E5"] = "Microsoft E5",
                ["SPE_F1"] = "Office F1"
            };
        }

        /// <summary>
        /// Collects the skuId attributes of the Exchange ServicePlan nodes into a case-insensitive
        /// set. It then keeps only the subscribed SKUs that have at least one service plan whose
        /// ServicePlanId, as a string, is in that set.
        /// </summary>
        public async Task<TenantLicenses> GetExchangeLicensesAsync(string tenantId)
        {
            var licensesXml = await GetCachedLicenseXmlAsync().ConfigureAwait(false);

            var exoPlanNodes = licensesXml.SelectNodes(XMLPATH_EXCHANGESERVICEPLAN);
            var exoPlansIds = exoPlanNodes
                .Cast<XmlNode>()
                .Select(x => x.Attributes["skuId"].Value.ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return await GetFilteredLicensesAsync(tenantId, sku =>
            {
                return sku.servicePlans.Any(p => exoPlansIds.Contains(p.ServicePlanId.ToString()));
            }).ConfigureAwait(false);
        }

        public async Task<TenantLicenses> GetLicensesAsync(string tenantId)
        {
            // A filter that always returns true keeps every subscribed SKU.
            return await GetFilteredLicensesAsync(tenantId, sku => true).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the tenant record (name and disabled) and the tenant's subscribedSkus, then maps
        /// each SKU passing the filter to an OfficeLicense one at a time, in source order. Each
        /// CreateLicense call awaits its name lookup before the next SKU starts.
        /// </summary>
        private async Task<TenantLicenses> GetFilteredLicensesAsync(string tenantId, Func<SubscribedSku, bool> filter)
        {
            var tenantPath = GraphPath.Build(GraphPath.Tenants, tenantId);

            // TryGetAsync may give null. TenantDisabled then falls back to false through the
            // null-conditional and the ?? below.
            var tenant = await _requestService.TryGetAsync(tenantPath, new[] { "name", "disabled" }).ConfigureAwait(false);

            var licensesXml = await GetCachedLicenseXmlAsync().ConfigureAwait(false);

            var url = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "subscribedSkus");
            // The filter runs lazily, during the foreach below, after each item has been converted
            // to SubscribedSku.
            var shared = (await _requestService.SearchAllAsync(url)
                .ConfigureAwait(false))
                .Select(item => item.ToDerivedType<SubscribedSku>())
                .Where(filter);

            var licenses = new List<OfficeLicense>();

            foreach (var subscribedSku in shared)
            {
                licenses.Add(await CreateLicense(subscribedSku, tenantId).ConfigureAwait(false));
            }

            return new TenantLicenses()
            {
                TenantId = tenantId,
                Licenses = licenses,
                TenantDisabled = tenant?.IsDisabled() ?? false
            };
        }

        /// <summary>
        /// The factory runs only when the key is absent, so the packed file is read at most once
        /// per four-hour entry.
        /// </summary>
        private async Task<XmlDocument> GetCachedLicenseXmlAsync()
        {
            return await _cacheService.GetOrAddAbsoluteAsync(
                LicensesXmlCacheKey,
                async () => await LoadPackedXmlAsync().ConfigureAwait(false),
                TimeSpan.FromHours(4)).ConfigureAwait(false);
        }

        private async Task<XmlDocument> LoadPackedXmlAsync()
        {
            // The stream is disposed once Load has read the whole document, so the returned
            // XmlDocument does not depend on it.
            using (var stream = await _licensesFile.LoadPackedFileAsync().ConfigureAwait(false))
            {
                var xml = new XmlDocument();
                xml.Load(stream);
                return xml;
            }
        }

        private async Task<OfficeLicense> CreateLicense(SubscribedSku sku, string tenantId)
        {
            var name = await GetLicenseSkuFriendlyName(sku.skuId.Value, tenantId).ConfigureAwait(false);

            // get core license info
            if (name.Equals(sku.skuId.Value.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                // A GUID-equal name means the metadata and tenant lookup found nothing, so fall
                // back to the longest core key that the part number starts with. For part number
                // "DEVELOPERPACK_E5", "DEVELOPERPACK" and "DEVELOPERPACK_E5" both match; ordering
                // by length then taking the first picks the longer key. The match is case-sensitive,
                // unlike the metadata lookup.
                var key = _coreNames.Keys
                    .Where(item => sku.skuPartNumber.StartsWith(item))
                    .OrderByDescending(item => item.Length)
                    .FirstOrDefault();

                name = key != null ? _coreNames[key] : sku.skuPartNumber;
            }

            // A missing prepaidUnits block leaves all three counts null. They become 0 through "??
            // default" in the returned license.
            int? enabled = sku.prepaidUnits?.enabled;
            int? suspended = sku.prepaidUnits?.suspended;
            int? warning = sku.prepaidUnits?.warning;
            int? consumed = sku.consumedUnits;

            // Logs the raw nullable counts, so a missing value shows up empty here even though it
            // is reported as 0.
            _logger.Info($"ID: {sku.skuId} Total count: {enabled} Count: {consumed} Suspended: {suspended} Warning: {warning}");

            return new OfficeLicense()
            {
                Name = name,
                Consumed = consumed ?? default,
                Enabled = enabled ?? default,
                Warning = warning ?? default,
                Suspended = suspended ?? default
            };
        }

        /// <summary>
        /// Starts one GetLicensesAsync(tenantId) per tenant and runs them concurrently.
        /// Task.WhenAll returns the results in tenant order, and one failing tenant faults the
        /// whole call.
        /// </summary>
        public async Task<IEnumerable<TenantLicenses>> GetLicensesAsync()
        {
            var tenants = await _requestService.SearchAllAsync(GraphPath.MsGraphTenants).ConfigureAwait(false);

            var tasks = tenants.Select(async tenant => await GetLicensesAsync(tenant.GetId()).ConfigureAwait(false));

            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Results are cached for a day under a key holding only the SKU id. A name found through
        /// one tenant's fallback is therefore served for every tenant while the entry lasts. For an
        /// unknown SKU whose tenant copy has skuPartNumber "ENTERPRISEPACK", the result is that
        /// part number, or its mapped display name if the map has an entry for it.
        /// </summary>
        public async Task<string> GetLicenseSkuFriendlyName(Guid skuid, string tenantId)
        {
            return await _cacheService.GetOrAddAbsoluteAsync(
                $"{nameof(OfficeLicenseService)}_O365SubscriptionSkuToDisplayName_{skuid}",
                async () =>
                {
                    var map = await GetSkuToDisplayNameMap().ConfigureAwait(false);

                    // If the sku is not in the map, fall back on the skuPartNumber of the tenant's license.
                    return await LookupDisplayNameAsync(skuid, map, LicenseIdType.licenseSku, async () =>
                        (await GetTenantLicenses(tenantId).ConfigureAwait(false))
                            .Where(x => x.Get("skuId", default(Guid)) == skuid)
                            .Select(x => x.Get<string>("skuPartNumber"))
                            .FirstOrDefault()).ConfigureAwait(false);
                },
                TimeSpan.FromDays(1)).ConfigureAwait(false);
        }

        /// <summary>
        /// Works like GetLicenseSkuFriendlyName, but uses the service-plan map and searches the
        /// servicePlans of every SKU the tenant holds. The day-long cache key likewise holds only
        /// the plan id.
        /// </summary>
        public async Task<string> GetServicePlanFriendlyName(Guid plan, string tenantId)
        {
            return await _cacheService.GetOrAddAbsoluteAsync(
                $"{nameof(OfficeLicenseService)}_O365ServicePlanToDisplayName_{plan}",
                async () =>
                {
                    var map = await GetServicePlanToDisplayNameMap().ConfigureAwait(false);

                    // If the plan is not in the map, fall back on the service plan name found in the tenant's license skus.
                    return await LookupDisplayNameAsync(plan, map, LicenseIdType.servicePlan, async () =>
                        (await GetTenantLicenses(tenantId).ConfigureAwait(false))
                            .SelectMany(x => x.GetAsGraphCollection("servicePlans") ?? Enumerable.Empty<GraphObject>())
                            .Where(x => x.Get("servicePlanId", default(Guid)) == plan)
                            .Select(x => x.Get<string>("servicePlanName"))
                            .FirstOrDefault()).ConfigureAwait(false);
                },
                TimeSpan.FromDays(1)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns, in order of preference: the map's name for the id; the map's name for the
        /// legacy name; the legacy name itself; the GUID string. Guid.ToString gives the lowercase
        /// hyphenated form, and the map ignores case, so uppercase XML ids still match. A failing
        /// legacyNameAccessor is logged, and the GUID string is kept.
        /// </summary>
        private async Task<string> LookupDisplayNameAsync(Guid id, IDictionary<string, string> map, LicenseIdType type, Func<Task<string>> legacyNameAccessor)
        {
            var displayName = id.ToString();

            // When TryGetValue fails, xmlDisplayName is set to null. It stays null unless the
            // legacy-name lookup below succeeds.
            if (!map.TryGetValue(id.ToString(), out string xmlDisplayName))
            {
                // The first event carries an empty legacy id, because the id alone has no entry
                // yet.
                await ReportMissingLicenseDisplayName(id.ToString(), null, type).ConfigureAwait(false);

                // If we didn't find the id in the map, try finding the legacy name here and use that instead.
                try
                {
                    var legacyName = await legacyNameAccessor().ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(legacyName))
                    {
                        displayName = legacyName;
                        if (!map.TryGetValue(legacyName, out xmlDisplayName))
                            await ReportMissingLicenseDisplayName(id.ToString(), legacyName, type).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to get legacy name for license/plan {id}", ex);
                }
            }

            // A name found in the map always wins over a legacy name, even when the legacy name
            // was used to find it.
            if (!string.IsNullOrEmpty(xmlDisplayName))
                displayName = xmlDisplayName;

            return displayName;
        }

        private async Task ReportMissingLicenseDisplayName(string id, string legacyName, LicenseIdType type)
        {
            // Null id or legacy name is sent as an empty string, so all three keys are present in
            // every event.
            await _telemetryService.ReportEventAsync("missingLicenseDisplayName", new Dictionary<string, string>
            {
                { "licenseSkuId", id ?? "" },
                { "licenseLegacyId", legacyName ?? "" },
                { "licenseType", type.ToString() }
            }).ConfigureAwait(false);
        }

        private async Task<IDictionary<string, string>> GetSkuToDisplayNameMap()
        {
            // The legacy list is read first and the main License list second. A key present in
            // both ends up with the License list's name.
            return await _cacheService.GetOrAddAbsoluteAsync(
                $"{nameof(OfficeLicenseService)}_GetSkuToDisplayNameMap",
                async () => await LoadLicenseIdToDisplayNameMap(new[] { "/OfficeLicenseData/LegacyDisplayNameList/LegacyDisplayName", "/OfficeLicenseData/LicenseList/License" }).ConfigureAwait(false),
                TimeSpan.FromHours(4)).ConfigureAwait(false);
        }

        private async Task<IDictionary<string, string>> GetServicePlanToDisplayNameMap()
        {
            // Same pattern as the SKU map, with the ServicePlan list overriding the legacy list on
            // shared keys.
            return await _cacheService.GetOrAddAbsoluteAsync(
                $"{nameof(OfficeLicenseService)}_GetServicePlanToDisplayNameMap",
                async () => await LoadLicenseIdToDisplayNameMap(new[] { "/OfficeLicenseData/LegacyDisplayNameList/LegacyDisplayName", "/OfficeLicenseData/ServicePlanList/ServicePlan" }).ConfigureAwait(false),
                TimeSpan.FromHours(4)).ConfigureAwait(false);
        }

        private async Task<IDictionary<string, string>> LoadLicenseIdToDisplayNameMap(IEnumerable<string> xpaths)
        {
            // Case-insensitive, so ids that differ only in letter case collapse to one entry.
            var map = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            var licensesXml = await GetCachedLicenseXmlAsync().ConfigureAwait(false);

            // Later nodes overwrite earlier ones with the same key, so the order of xpaths decides
            // which name survives.
            foreach (var node in xpaths.SelectMany(x => licensesXml.SelectNodes(x).Cast<XmlNode>()))
            {
                var displayName = node.Attributes["displayName"]?.Value;

                // Nodes without a displayName add nothing, even when they carry ids.
                if (string.IsNullOrEmpty(displayName)) continue;

                // A node that has both a skuId and an id attribute adds two keys with the same
                // name. The id key is what lets legacy part names resolve.
                var skuId = node.Attributes["skuId"]?.Value;
                if (!string.IsNullOrEmpty(skuId))
                    map[skuId] = displayName;

                var id = node.Attributes["id"]?.Value;
                if (!string.IsNullOrEmpty(id))
                    map[id] = displayName;
            }

            return map;
        }

        /// <summary>
        /// Caches the raw subscribedSkus list for a day per tenant. Both friendly-name fallbacks
        /// read from this list.
        /// </summary>
        private async Task<List<GraphObject>> GetTenantLicenses(string tenantId)
        {
            var key = $"{nameof(OfficeLicenseService)}_{nameof(GetTenantLicenses)}_{tenantId}";
            return await _cacheService.GetOrAddAbsoluteAsync(
                key,
                async () =>
                {
                    var url = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "subscribedSkus");
                    return await _requestService.SearchAllAsync(url).ConfigureAwait(false);
                },
                TimeSpan.FromDays(1)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns one entry per service plan of the SKU, each with the plan's and the SKU's
        /// friendly names. The whole list is cached for seven days per SKU and tenant.
        /// </summary>
        public async Task<List<assignedMS365App>> GetTenantLicenseServicePlans(string tenantId, Guid skuId)
        {
            var key = $"{nameof(OfficeLicenseService)}_{nameof(GetTenantLicenses)}_{skuId}_{tenantId}";
            var output = await _cacheService.GetOrAddAbsoluteAsync(
                key,
                async () =>
                {
                    // Find the servicePlanInfo object
                    var url = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "subscribedSkus");
                    // The single SKU is first addressed directly under the "tenantId_skuId" item
                    // path, asking only for servicePlans.
                    var servicePlanIdPath = GraphPath.Build(url, $"{tenantId}_{skuId}");
                    var skuInfo = await _requestService.TryGetAsync<SubscribedSku>(servicePlanIdPath, new[] { "servicePlans" });

                    if (skuInfo == null)
                    {
                        // Fallback on listing all skus and finding the matching skuId
                        skuInfo = (await _requestService.SearchAllAsync<SubscribedSku>(url, new[] { "skuId", "servicePlans" }).ConfigureAwait(false)).FirstOrDefault(x => x.skuId == skuId);
                    }
                    var output = new List<assignedMS365App>();
                    // With no SKU found by either route, the factory returns an empty list instead
                    // of null.
                    if (skuInfo == null)
                        return output;
                    // Plans without a ServicePlanId are skipped, because the id is needed for both
                    // planId and the name lookup. Names are resolved one plan at a time, through
                    // their own day-long caches.
                    foreach (var sp in skuInfo.servicePlans.Where(x => x.ServicePlanId.HasValue))
                    {
                        output.Add(new assignedMS365App
                        {
                            planId = sp.ServicePlanId.Value,
                            planDisplayName = await GetServicePlanFriendlyName(sp.ServicePlanId.Value, tenantId),
                            skuId = skuId.ToString(),
                            skuDisplayName = await GetLicenseSkuFriendlyName(skuId, tenantId),
                        });
                    }
                    return output;
                },
                TimeSpan.FromDays(7));

            return output;
        }

        /// <summary>
        /// ToString of these values becomes the licenseType value in the telemetry event, for
        /// example "servicePlan".
        /// </summary>
        private enum LicenseIdType
        {
            licenseSku = 0,
            servicePlan = 1
        }
    }
}
