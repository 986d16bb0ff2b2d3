/*
 * Route constraint for OData paths with no behaviour of its own: both the constructor and Match
 * pass straight through to ODataPathRouteConstraint, so matching follows the base class for the
 * given route name.
 */
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    public sealed class CustomODataPathRouteConstraint : ODataPathRouteConstraint
    {
        public CustomODataPathRouteConstraint(string routeName)
            : base(routeName)
        {
        }

        public override bool Match(HttpContext httpContext, IRouter route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
        {
            return base.Match(httpContext, route, routeKey, values, routeDirection);
        }
    }
}
