/*
 * Decides whether an OData request path that ends in a bound function call can be routed, and to
 * which controller action. The constructor fills a case-insensitive set of explicit templates and
 * two LongPathParser instances. PathTemplates publishes the set, and CanHanldeImplicitly tests a
 * template against the parsers. SelectAction accepts a path whose template is in the set, or whose
 * route values already carry an "ImplicitRoute" entry. It accepts only GET, and the position of
 * the last key segment chooses between an entity-level and a collection-level function action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Configuration.Routing.Helpers;
using EnsureThat;
using log4net;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Routing;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// Support paths like:
    /// GET ~/{entityset}/{function}
    /// GET ~/{entityset}/{entityCast}/{function}
    /// GET ~/{entityset(id)}/{function}
    /// GET ~/{entityset(id)}/{entityCast}/{function}
    /// GET ~/{singleton}/{function}
    /// GET ~/{singleton}/{entityCast}/{function}
    /// GET ~/{singleton}/{NavProperty}/{function}
    /// GET ~/{singleton}/{NavProperty}/{entityCast}/{function}
    /// GET ~/{singleton}/{NavProperty}/{key}/{function}
    /// GET ~/{singleton}/{NavProperty}/{key}/{entityCast}/{function}
    /// GET ~/{singleton}/{entityCast}/{NavProperty}/{function}
    /// GET ~/{singleton}/{entityCast}/{NavProperty}/{entityCast}/{function}
    /// GET ~/{singleton}/{entityCast}/{NavProperty}/{key}/{function}
    /// GET ~/{singleton}/{entityCast}/{NavProperty}/{key}/{entityCast}/{function}
    /// </summary>
    internal sealed class FunctionPathHandler : IODataPathHandler
    {
        private readonly ILog logger;
        /// <summary>
        /// Explicit templates are matched exactly but without regard to case, so
        /// "~/EntitySet/Key/Function" hits the same entry as "~/entityset/key/function".
        /// </summary>
        private readonly HashSet<string> templates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only CanHanldeImplicitly reads these parsers; SelectAction never consults them.
        /// </summary>
        private readonly List<LongPathParser> longPathParsers = new List<LongPathParser>();

        public FunctionPathHandler(ILog logger)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.logger = logger;

            // The templates come in pairs that differ only by an optional cast segment just before
            // the function.
            this.templates.Add("~/entityset/function");
            this.templates.Add("~/entityset/cast/function");

            this.templates.Add("~/entityset/key/function");
            this.templates.Add("~/entityset/key/cast/function");

            this.templates.Add("~/singleton/function");
            this.templates.Add("~/singleton/cast/function");

            this.templates.Add("~/singleton/navigation/function");
            this.templates.Add("~/singleton/navigation/cast/function");

            this.templates.Add("~/singleton/navigation/key/function");
            this.templates.Add("~/singleton/navigation/key/cast/function");

            this.templates.Add("~/singleton/cast/navigation/function");
            this.templates.Add("~/singleton/cast/navigation/cast/function");

            this.templates.Add("~/singleton/cast/navigation/key/function");
            this.templates.Add("~/singleton/cast/navigation/key/cast/function");

            // Singleton paths are given to the parser as a "~/singleton" prefix,
            // navigation-and-key body fragments, and suffixes that end in "/function".
            longPathParsers.Add(new LongPathParser(
                prefixes: new[]
                {
                    "~/singleton"
                }, body: new[]
                {
                    "/navigation/key",
                    "/cast/navigation/key",
                    "/navigation/cast",
                    "/navigation"
                }, suffixes: new[]
                {
                    "/function",
                    "/cast/function",
                    "/navigation/function",
                    "/navigation/cast/function",
                    "/cast/navigation/function",
                    "/cast/navigation/cast/function"
                }));

            // Each entity-set body fragment already ends in "/function", and no suffixes argument
            // is passed.
            longPathParsers.Add(new LongPathParser(
                prefixes: new[]
                {
                    "~/entityset"
                }, body: new[]
                {
                    "/function",
                    "/cast/function",
                    "/key/function",
                    "/key/cast/function"
                }));
        }

        public IEnumerable<string> PathTemplates
        {
            get
            {
                return this.templates;
            }
        }

        public bool CanHanldeImplicitly(
            RouteContext routeContext,
            ODataPath path)
        {
            EnsureArg.IsNotNull(path, nameof(path));

            // Returns true as soon as any parser reports the template as handled, and false when
            // none does; routeContext is neither checked nor used.
            foreach (var parser in longPathParsers)
            {
                if (parser.IsHandle(path.PathTemplate))
                {
                    return true;
                }
            }

            return false;
        }

        // Check each segment, it the sequence of segments supported returns an action name, 
        // or null if unsupported.
        public string SelectAction(
            RouteContext routeContext,
            ODataPath path)
        {
            EnsureArg.IsNotNull(routeContext, nameof(routeContext));
            EnsureArg.IsNotNull(path, nameof(path));

            // The value under "ImplicitRoute" is not inspected; the key being present is enough to
            // bypass the template set.
            if (!templates.Contains(path.PathTemplate) &&
                !routeContext.RouteData.Values.ContainsKey("ImplicitRoute"))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            var method = routeContext.HttpContext.Request.Method;
            // Any method other than GET is logged as a warning and yields null.
            if (!HttpMethods.IsGet(method))
            {
                logger.WarnFormat("Method not supported: {0}", method);
                return null;
            }

            // The segments are copied into a List so FindLastIndex can be used; both searches give
            // -1 when no such segment exists.
            var segments = path.Segments.ToList();
            var keyIndex = segments.FindLastIndex(s => s is KeySegment);
            var navigationIndex = segments.FindLastIndex(s => s is NavigationPropertySegment);
            // A key counts only if it comes after the last navigation segment. For
            // ~/singleton/navigation/key/function the key is at 2 and navigation at 1, so the key
            // is used. For ~/entityset/function both are -1, and -1 > -1 is false.
            var keySegment = keyIndex > navigationIndex ? (KeySegment)segments[keyIndex] : null;
            if (keySegment is not null)
            {
                // The key is added to the route before the entity-level action name is returned.
                routeContext.AddKeyRoute(keySegment);

                return "ExecuteEntityFunctionAsync";
            }

            // Reached when there is no key, or the last key comes before a navigation segment. An
            // example is ~/singleton/navigation/function, where navigation is at 1 and keyIndex is
            // -1.
            return "ExecuteCollectionFunctionAsync";
        }
    }
}
