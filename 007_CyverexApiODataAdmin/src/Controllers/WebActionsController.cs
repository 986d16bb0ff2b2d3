/*
 * Binds the webAction entity set to IWebActionProvider via BaseRuleController, adding no actions
 * beyond the base class.
 */
using Microsoft.AspNet.OData.Routing;

using Cyverex.Api.Core.Contracts.Providers;

using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [ODataRoutePrefix("webActions")]
    public sealed class WebActionsController : BaseRuleController<webAction, IWebActionProvider>
    {
        public WebActionsController(IWebActionProvider provider) : base(provider)
        {
        }
    }
}
