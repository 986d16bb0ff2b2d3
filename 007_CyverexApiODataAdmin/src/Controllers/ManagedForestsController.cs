/*
 * Exposes managed forests as a read-only OData entity set for authorized callers: the
 * parameterless Get lists them and Get(key) returns one. Both calls reach the injected provider
 * through IAdminObjectProvider<managedForest>, passing AuthInfo and the request's extracted query
 * options.
 */
using System.Linq;
using System.Web.Http;

using Microsoft.AspNet.OData.Routing;

using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Graph.Contracts;
using Cyverex.Api.Graph.Contracts.Controllers;

using managedForest = Cyverex.Api.OData.Admin.Contracts.Model.managedForest;

using Microsoft.AspNet.OData;
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.Graph.Contracts.Exceptions;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [Authorize]
    [GraphApiExceptionFilter]
    [ODataRoutePrefix("managedForests")]
    public class ManagedForestsController : GraphApiController
    {
        private readonly IManagedForestProvider provider;

        public ManagedForestsController(IManagedForestProvider provider)
        {
            this.provider = provider;
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        public virtual IQueryable<managedForest> Get()
        {
            // The explicit cast fails with InvalidCastException if the provider passed to the
            // constructor does not implement IAdminObjectProvider<managedForest>.
            return ((IAdminObjectProvider<managedForest>)provider).Get(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(Request));
        }

        [HttpGet]
        [EnableQuery]
        public virtual IHttpActionResult Get([FromODataUri] string key)
        {
            var entity = ((IAdminObjectProvider<managedForest>)provider).GetById(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(Request));
            // An unknown key is turned into ObjectNotFoundException instead of an Ok with no
            // content.
            if (null == entity)
            {
                throw new ObjectNotFoundException(key);
            }
            return Ok(entity);
        }
    }
}
