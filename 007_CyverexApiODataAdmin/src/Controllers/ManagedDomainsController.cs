/*
 * Exposes managed domains as a read-only OData entity set for authorized callers, with one action
 * that lists them and one that fetches a single domain by key. Both go through the injected
 * provider viewed as IAdminObjectProvider<managedDomain>, passing the caller's AuthInfo and the
 * request's extracted query options.
 */
using System.Linq;
using System.Web.Http;

using Microsoft.AspNet.OData.Routing;

using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Graph.Contracts;
using Cyverex.Api.Graph.Contracts.Controllers;

using managedDomain = Cyverex.Api.OData.Admin.Contracts.Model.managedDomain;

using Microsoft.AspNet.OData;
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.Graph.Contracts.Exceptions;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [Authorize]
    [GraphApiExceptionFilter]
    [ODataRoutePrefix("managedDomains")]
    public class ManagedDomainsController : GraphApiController
    {
        private readonly IManagedDomainProvider provider;

        public ManagedDomainsController(IManagedDomainProvider managedDomainProvider)
        {
            provider = managedDomainProvider;
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        public virtual IQueryable<managedDomain> Get()
        {
            // The cast throws InvalidCastException at run time if the injected provider does not
            // implement IAdminObjectProvider<managedDomain>.
            return ((IAdminObjectProvider<managedDomain>)provider).Get(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(Request));
        }

        [HttpGet]
        [EnableQuery]
        public virtual IHttpActionResult Get([FromODataUri] string key)
        {
            var entity = ((IAdminObjectProvider<managedDomain>)provider).GetById(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(Request));
            // A null from GetById becomes ObjectNotFoundException carrying the key, so a missing
            // domain surfaces as an exception rather than an empty Ok.
            if (null == entity)
            {
                throw new ObjectNotFoundException(key);
            }
            return Ok(entity);
        }
    }
}
