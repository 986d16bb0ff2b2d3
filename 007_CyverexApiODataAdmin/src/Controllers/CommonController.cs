/*
 * Serves the single commonDetails object at the "common" route. The injected
 * ICommonDetailsProvider is cast to IAdminObjectProvider<commonDetails> so its generic Get can be
 * called with the caller's AuthInfo and request options. If the provider does not implement that
 * interface, the cast throws InvalidCastException.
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
    [ODataRoutePrefix("common")]
    public class CommonController : GraphApiController
    {
        private readonly ICommonDetailsProvider commonDetailsProvider;

        public CommonController(ICommonDetailsProvider commonDetailsProvider)
        {
            this.commonDetailsProvider = commonDetailsProvider;
        }

        [HttpGet]
        [EnableQuery]
        public commonDetails Get()
        {
            var common = ((IAdminObjectProvider<commonDetails>) commonDetailsProvider)
                .Get(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));

            // A null sequence and an empty sequence both give null. When the sequence has several
            // items, only the first is returned.
            if (common == null)
                return null;

            return common.FirstOrDefault();
        }
    }
}
