/*
 * Chooses the Api controller action for requests to a whole collection. The target is an entity
 * set or a singleton's navigation, either optionally cast, or the $ref of that navigation. The
 * handler keeps a case-insensitive set of exact templates that ApiRoutingConvention indexes.
 * SelectAction accepts GET and POST and forms the action name from the method.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Configuration.Routing.Helpers;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// "{entityset}
    /// "{entityset}/cast()
    /// "/Products/$ref",
    /// "/Products/cast()/$ref",
    /// The request body is the metadata of the new entity.
    /// </summary>
    internal sealed class EntitySetPathHandler : IODataPathHandler
    {
        private readonly log4net.ILog logger;

        private readonly HashSet<string> templates = new(System.StringComparer.OrdinalIgnoreCase);

        private readonly List<LongPathParser> longPathParsers = new();

        public EntitySetPathHandler(log4net.ILog logger)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(logger);

            this.logger = logger;

            this.templates.Add("~/entityset");
            this.templates.Add("~/entityset/cast");
            this.templates.Add("~/singleton/navigation");
            this.templates.Add("~/singleton/navigation/cast");
            this.templates.Add("~/singleton/cast/navigation/cast");
            this.templates.Add("~/singleton/navigation/$ref");
            this.templates.Add("~/singleton/cast/navigation/$ref");
        }

        public IEnumerable<string> PathTemplates => templates;

        public bool CanHanldeImplicitly(RouteContext routeContext, ODataPath path)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(path);

            foreach (var parser in longPathParsers)
            {
                if (parser.IsHandle(path.PathTemplate))
                {
                    return true;
                }
            }

            return false;
        }

        public string? SelectAction(RouteContext routeContext, ODataPath path)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(routeContext);
            _ = EnsureThat.EnsureArg.IsNotNull(path);

            // Templates outside the set pass only when the ImplicitRoute marker is in route
            // values; otherwise the request is logged at info level and null is returned.
            if (!templates.Contains(path.PathTemplate) &&
                !routeContext.RouteData.Values.ContainsKey(RouteConstants.ImplicitRoute))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            var method = routeContext.HttpContext.Request.Method;
            if (!IsSupportedMethod(method))
            {
                logger.WarnFormat("GET,POST only allowed for entity set requests. {0}", method);
                return null;
            }

            // A GET gives "GETEntitiesAsync" and a POST gives "POSTEntitiesAsync";
            // ApiRoutingConvention matches these to method names ignoring case.
            return $"{method}EntitiesAsync";
        }

        private static bool IsSupportedMethod(string method)
        {
            // Any other method, such as PATCH or DELETE on a collection, makes SelectAction log a
            // warning and return null.
            return HttpMethods.IsGet(method) || HttpMethods.IsPost(method);
        }
    }
}
