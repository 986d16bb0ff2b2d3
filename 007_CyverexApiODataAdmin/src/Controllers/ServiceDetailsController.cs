/*
 * Exposes the connected service's details at "serviceDetails" and each of its collections at its
 * own subroute. Every action calls GetConnectedServiceDetails with the caller's AuthInfo and
 * request options, so each request fetches the full details again even when only one collection is
 * returned. Collection routes return that property as an IQueryable, so CyverexEnableQuery can
 * filter it and page it at up to 10000 items. Missing details and a missing collection both
 * produce a null result.
 */
using System.Linq;
using System.Web.Http;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Graph.Contracts;
using Cyverex.Api.Graph.Contracts.Controllers;
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [GraphApiExceptionFilter]
    [Authorize]
    [ODataRoutePrefix("serviceDetails")]
    public class ServiceDetailsController : GraphApiController
    {
        private readonly IServiceDetailsProvider serviceDetailsProvider;

        public ServiceDetailsController(IServiceDetailsProvider serviceDetailsProvider)
        {
            this.serviceDetailsProvider = serviceDetailsProvider;
        }

        [HttpGet]
        [EnableQuery]
        public serviceDetails Get()
        {
            // The whole details object is returned, and EnableQuery applies the request's OData
            // options to it.
            return serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("installedComponents")]
        public IQueryable<serviceComponent> GetInstalledComponents()
        {
            var serviceInfo =
                serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            // AsQueryable wraps the in-memory collection, so filtering and paging run over data
            // that has already been fetched. The ?. chain yields null when either the details or
            // the collection are null.
            return serviceInfo?.InstalledComponents?.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("extensions")]
        public IQueryable<extension> GetExtensions()
        {
            var serviceInfo =
                serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            return serviceInfo?.Extensions?.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("licenseSubscriptions")]
        public IQueryable<licenseSubscription> GetLicenseSubscriptions()
        {
            var serviceInfo =
                serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            return serviceInfo?.LicenseSubscriptions?.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("managedSystemsTotals")]
        public IQueryable<managedSystemCounter> GetSystemCountersTotal()
        {
            var serviceInfo =
                serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            // Totals and counters share the managedSystemCounter type but come from separate
            // properties. This route reads ManagedSystemsTotals, and the next route reads
            // ManagedSystemsCounters.
            return serviceInfo?.ManagedSystemsTotals?.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("managedSystemsCounters")]
        public IQueryable<managedSystemCounter> GetSystemCounters()
        {
            var serviceInfo =
                serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            // Same shape as the totals route, but it returns the ManagedSystemsCounters
            // collection.
            return serviceInfo?.ManagedSystemsCounters?.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("installHistory")]
        public IQueryable<installHistory> GetInstallHistory()
        {
            var serviceInfo =
                serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            return serviceInfo?.InstallHistory?.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("replicationPartners")]
        public IQueryable<replicationPartner> GetReplicationPartners()
        {
            var serviceInfo =
                serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            return serviceInfo?.ReplicationPartners?.AsQueryable();
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        [ODataRoute("serviceSettings")]
        public IQueryable<serviceSetting> GetServiceSettings()
        {
            // Get all settings
            var serviceInfo =
                serviceDetailsProvider.GetConnectedServiceDetails(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            // There is no AsQueryable call here, so the declared type of ServiceSettings must
            // already be usable as IQueryable<serviceSetting> for this to compile. Null details
            // still give null.
            return serviceInfo?.ServiceSettings;
        }
    }
}
