/*
 * Binds the postRule entity set to IPostRuleProvider via BaseRuleController, adding no actions
 * beyond the base class.
 */
using Microsoft.AspNet.OData.Routing;

using Cyverex.Api.Core.Contracts.Providers;

using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [ODataRoutePrefix("postRules")]
    public sealed class PostRulesController : BaseRuleController<postRule, IPostRuleProvider>
    {
        public PostRulesController(IPostRuleProvider provider) : base(provider)
        {
        }
    }
}
