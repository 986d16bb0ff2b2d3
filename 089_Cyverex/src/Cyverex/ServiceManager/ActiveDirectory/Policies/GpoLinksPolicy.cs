/*
 * Translates between virtual "va_" attributes and the native Active Directory attributes behind
 * group policy links and WMI filters. On update, va_WmiQueries on a WMI filter object becomes
 * msWMI_Parm2 and va_GPLinks becomes gPLink, with the virtual value removed afterwards. On read of
 * an Active Directory object, gPLink is expanded into va_GPLinks, a group policy container's
 * gPCWQLFilter into a va_WmiFilter link, and a WMI filter's msWMI_Parm2 and WMI date strings into
 * va_WmiQueries and UTC dates. All format conversion is delegated to the GPO report service; this
 * class only decides which attributes to convert and writes the results back onto the item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    internal sealed class GpoLinksPolicy : Policy.Contracts.Policy
    {
        private readonly IRequestService _requestService;

        private readonly IGpoReportService _gpoReportService;

        private readonly IAdDomainManager _domainManager;

        private readonly ICacheService _cacheService;

        /// <summary>
        /// Used with IsOrInheritsFrom on update, so subtypes of the WMI filter class are also
        /// converted there.
        /// </summary>
        private readonly IEdmEntityType _wmiFilterType;

        public GpoLinksPolicy(ILog logger, IRequestService requestService, IGpoReportService gpoReportService, ISchema schema, IAdDomainManager domainManager, ICacheService cacheService)
            : base(logger, PolicyType.Processing, BuiltinPolicyId.GpoLinks)
        {
            _requestService = requestService;
            _gpoReportService = gpoReportService;
            _domainManager = domainManager;
            _cacheService = cacheService;
            _wmiFilterType = schema.GetEntityType("microsoft.ad.msWMI_Som");
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            // Only entity updates are handled; other modify requests pass through unchanged.
            if (request is UpdateEntityRequest updateRequest)
            {
                // The branches are exclusive: a WMI filter entity is handled by the first branch
                // only, even if it also carries va_GPLinks.
                if (request.EntityType.IsOrInheritsFrom(_wmiFilterType) &&
                    updateRequest.Item.IsValueSet("va_WmiQueries"))
                {
                    var queries = updateRequest.Item
                        .GetAsGraphCollection("va_WmiQueries")
                        .Select(a => a.ToDerivedType<gpoWmiQuery>());

                    if (queries != null &&
                        queries.Any())
                    {
                        var nativeQueries = _gpoReportService.GetNativeWmiFilters(queries);
                        updateRequest.Item.Set("msWMI_Parm2", nativeQueries);
                    }
                    else
                    {
                        updateRequest.Item.Set("msWMI_Parm2", null);
                    }

                    // Removed after conversion so only the native attribute remains on the item
                    // passed on.
                    updateRequest.Item.Remove("va_WmiQueries");
                }
                else if (request.Path.IsActiveDirectory() &&
                    updateRequest.Item.IsValueSet("va_GPLinks"))
                {
                    var links = updateRequest.Item
                        .GetAsGraphCollection("va_GPLinks")
                        .Select(a => a.ToDerivedType<gpoLink>());

                    var nativelinks = await _gpoReportService.GetNativeGpoLinksAsync(links);
                    updateRequest.Item.Set("gPLink", nativelinks);
                    updateRequest.Item.Remove("va_GPLinks");
                }
            }
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // Non-directory objects are returned exactly as read.
            if (!IsADRequest(request))
            {
                return;
            }

            var response = request.GetResponse().Item;

            // The three checks are independent, so one object can receive several of the
            // conversions below.
            if (IsADGroupPolicyContainer(request))
            {
                await UpdateWmiFilterSoftLink(request, response);
            }

            if (ContainsGPLink(request))
            {
                await GetGPLinks(request, response);
            }

            if (IsADWmiFilter(request))
            {
                GetWmiQueries(request, response);
                GetWmiFilterDates(response);
            }
        }

        public async Task GetGPLinks(GetObjectRequest request, GraphObject item)
        {
            var gPLink = item.Get<string>("gPLink");
            var partitionId = request.Path.GetPartitionId();

            var nativelinks = (await _gpoReportService.GetGpoLinksAsync(gPLink, partitionId)).ToArray();

            // No links yields null rather than an empty array, so the attribute reads as unset.
            item.Set("va_GPLinks", nativelinks.Any() ? nativelinks : null);
        }

        public void GetWmiQueries(GetObjectRequest request, GraphObject item)
        {
            var wmiQueryRaw = item.Get<string>("msWMI_Parm2");

            // An empty or missing msWMI_Parm2 leaves va_WmiQueries unset.
            if (!string.IsNullOrEmpty(wmiQueryRaw))
            {
                try
                {
                    var queries = _gpoReportService.GetWmiFilters(wmiQueryRaw);
                    item.Set("va_WmiQueries", queries.ToArray(), false);
                }
                catch (System.Exception ex)
                {
                    // A parse failure is logged and the read still succeeds, just without
                    // va_WmiQueries.
                    logger.Warn($"Failed to process WMI query", ex);
                }
            }
        }

        public void GetWmiFilterDates(GraphObject item)
        {
            // Each date is set only when its string parses; otherwise the virtual attribute is
            // left unset.
            if (TryConvertToDateTime(item.Get<string>("msWMI_ChangeDate"), out var changeDate))
            {
                item.Set("va_wmiChangeDate", changeDate, false);
            }

            if (TryConvertToDateTime(item.Get<string>("msWMI_CreationDate"), out var creationDate))
            {
                item.Set("va_wmiCreationDate", creationDate, false);
            }
        }

        /// <summary>
        /// Parses a DMTF datetime string with ManagementDateTimeConverter and converts it to UTC;
        /// returns false with DateTime.MinValue for null, empty or unparseable input, since any
        /// exception is swallowed before the assignment happens.
        /// </summary>
        public static bool TryConvertToDateTime(string wmiDate, out System.DateTime datetime)
        {
            datetime = System.DateTime.MinValue;
            try
            {
                if (!string.IsNullOrEmpty(wmiDate))
                {
                    datetime = ManagementDateTimeConverter.ToDateTime(wmiDate).ToUniversalTime();
                    return true;
                }
            }
            catch
            {
                // do nothing
            }

            return false;
        }

        public async Task UpdateWmiFilterSoftLink(GetObjectRequest request, GraphObject item)
        {
            // Include the filter soft link if desired
            if (request.Attributes.IsDefaultOrSelectedAnyOf("va_WmiFilter"))
            {
                // An empty or missing gPCWQLFilter means no filter is linked, and va_WmiFilter is
                // not set.
                var filter = item.Get<string>("gPCWQLFilter");

                if (!string.IsNullOrEmpty(filter))
                {
                    var partitionId = request.Path.GetPartitionId();
                    var wmiFilterSlink = await _gpoReportService.GetWQLFilterLinkAsync(filter, partitionId);

                    item.Set("va_WmiFilter", wmiFilterSlink, false);
                }
            }
        }

        private bool IsADRequest(GetObjectRequest request)
        {
            return request.Path.IsActiveDirectory();
        }

        /// <summary>
        /// Compares the object type string exactly, so unlike the update path, derived classes do
        /// not match.
        /// </summary>
        private bool IsADGroupPolicyContainer(GetObjectRequest request)
        {
            return request.GetResponse().Item.GetObjectType() == "microsoft.ad.groupPolicyContainer";
        }

        private bool IsADWmiFilter(GetObjectRequest request)
        {
            // Exact match as well: subtypes of msWMI_Som get no query or date expansion on read.
            return request.GetResponse().Item.GetObjectType() == "microsoft.ad.msWMI_Som";
        }

        private bool ContainsGPLink(GetObjectRequest request)
        {
            // Checks only that gPLink has a value, so any directory object carrying one, not just
            // containers, gets va_GPLinks.
            return request.GetResponse().Item.IsValueSet("gPLink");
        }
    }
}
