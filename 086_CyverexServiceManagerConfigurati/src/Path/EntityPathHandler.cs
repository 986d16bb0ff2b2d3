/*
 * Chooses the Api controller action for a request to a single entity, addressed by key from an
 * entity set or from a singleton's navigation, optionally with a cast or $ref.
 * ApiRoutingConvention indexes the exact templates, and two LongPathParser instances cover longer
 * forms through CanHanldeImplicitly. SelectAction accepts GET, PATCH, PUT and DELETE, passes the
 * last key segment to AddKeyRoute, and builds the action name from the HTTP method.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Configuration.Routing.Helpers;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// "{entityset}/{key}"
    /// </summary>
    internal sealed class EntityPathHandler : IODataPathHandler
    {
        private readonly log4net.ILog logger;

        /// <summary>
        /// These exact templates become keys in ApiRoutingConvention's map; the set ignores case,
        /// and so does that map.
        /// </summary>
        private readonly HashSet<string> templates = new(System.StringComparer.OrdinalIgnoreCase);

        private readonly List<LongPathParser> longPathParsers = new();

        public EntityPathHandler(log4net.ILog logger)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(logger);

            this.logger = logger;

            this.templates.Add("~/entityset/key");
            this.templates.Add("~/entityset/key/cast");
            this.templates.Add("~/singleton/navigation/key");
            this.templates.Add("~/singleton/navigation/key/cast");
            this.templates.Add("~/singleton/navigation/cast/key");
            this.templates.Add("~/singleton/navigation/key/$ref");
            this.templates.Add("~/singleton/cast/navigation/key/$ref");

            // Singleton-rooted forms are passed to LongPathParser as three arrays: the singleton
            // start, the navigation, key and cast groups, and the keyed endings. Entity-set forms
            // below have only a start and endings.
            longPathParsers.Add(
                new LongPathParser(
                    new[] { "~/singleton" },
                    new[]
                    {
                        "/navigation/key",
                        "/navigation/key/cast",
                        "/cast/navigation/key",
                        "/navigation/cast",
                        "/navigation",
                    },
                    new[]
                    {
                        "/navigation/key",
                        "/navigation/key/cast",
                    })
                );

            longPathParsers.Add(
                new LongPathParser(
                    new[] { "~/entityset" },
                    new[]
                    {
                        "/key",
                        "/key/cast",
                    })
                );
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

            // A template passes when it is listed here, or when ApiRoutingConvention has set the
            // ImplicitRoute marker after an implicit match.
            if (!templates.Contains(path.PathTemplate) &&
                !routeContext.RouteData.Values.ContainsKey(RouteConstants.ImplicitRoute))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            var method = routeContext.HttpContext.Request.Method;
            if (!IsSupportedMethod(method))
            {
                logger.WarnFormat("GET,PATCH,PUT,DELETE only allowed for property requests. {0}", method);
                return null;
            }

            // When the path holds more than one key segment, the last one is handed on.
            var keySegment = path.Segments.OfType<KeySegment>().LastOrDefault();
            routeContext.AddKeyRoute(keySegment);

            // The name uses the method string as sent: a PATCH gives "PATCHEntityAsync", which
            // ApiRoutingConvention matches to a method name ignoring case.
            return $"{method}EntityAsync";
        }

        private static bool IsSupportedMethod(string method)
        {
            return HttpMethods.IsGet(method) || HttpMethods.IsDelete(method) || HttpMethods.IsPatch(method) || HttpMethods.IsPut(method);
        }
    }
}
