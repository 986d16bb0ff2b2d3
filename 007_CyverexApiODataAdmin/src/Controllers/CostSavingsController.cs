/*
 * Returns the cost savings summary at the "costSavings" route by asking ICostSavingsProvider for
 * the caller's details with AuthInfo alone. Unlike the other controllers, it passes no
 * request-derived options. EnableQuery applies any OData query options to the returned object.
 */
using System.Web.Http;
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
    [ODataRoutePrefix("costSavings")]
    public class CostSavingsController : GraphApiController
    {
        private readonly ICostSavingsProvider costSavingDetailsProvider;

        public CostSavingsController(ICostSavingsProvider costSavingDetailsProvider)
        {
            this.costSavingDetailsProvider = costSavingDetailsProvider;
        }

        [HttpGet]
        [EnableQuery]
        public costSavings Get()
        {
            return costSavingDetailsProvider.GetCostSavingsDetails(AuthInfo);
        }
    }
}
