/*
 * Binds the webQuery entity set to IWebQueryProvider via BaseRuleController, adding no actions
 * beyond the base class.
 */
using Microsoft.AspNet.OData.Routing;

using Cyverex.Api.Core.Contracts.Providers;

using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [ODataRoutePrefix("webQueries")]
    public sealed class WebQueriesController : BaseRuleController<webQuery, IWebQueryProvider>
    {
        public WebQueriesController(IWebQueryProvider provider) : base(provider)
        {
        }
    }
}
