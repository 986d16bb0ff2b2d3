/*
 * Defines a contract for handlers that list the path templates they serve, decide through
 * CanHanldeImplicitly whether they take an OData path, and pick the action name for a route.
 */
using System.Collections.Generic;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Routing;
// ReSharper disable IdentifierTypo

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    using Microsoft.Extensions.DependencyInjection;

    internal interface IODataPathHandler
    {
        IEnumerable<string> PathTemplates { get; }

        bool CanHanldeImplicitly(RouteContext routeContext, ODataPath path);

        string SelectAction(RouteContext routeContext, ODataPath path);
    }
}
