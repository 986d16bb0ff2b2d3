/*
 * Recognizes OData paths that end in a dynamic property, reached from a keyed entity in an entity
 * set or from a singleton, optionally through a cast or a declared property. It keeps a
 * case-insensitive set of exact templates that ApiRoutingConvention indexes. It also has two
 * LongPathParser instances for longer singleton-rooted and entity-set-rooted paths, which
 * CanHanldeImplicitly accepts.
 */
using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.Configuration.Routing.Helpers;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// "{entityset}/{key}/dynamicproperty"
    /// </summary>
    internal sealed class DynamicPropertyPathHandler : IODataPathHandler
    {
        private readonly log4net.ILog logger;

        /// <summary>
        /// These exact templates are registered as keys by ApiRoutingConvention, so none may repeat
        /// a template held by another handler.
        /// </summary>
        private readonly HashSet<string> templates = new(StringComparer.OrdinalIgnoreCase);

        private readonly List<LongPathParser> longPathParsers = new();

        public DynamicPropertyPathHandler(log4net.ILog logger)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(logger);

            this.logger = logger;

            this.templates.Add("~/entityset/key/cast/dynamicproperty");
            this.templates.Add("~/entityset/key/dynamicproperty");
            this.templates.Add("~/entityset/key/cast/property/dynamicproperty");
            this.templates.Add("~/entityset/key/property/dynamicproperty");

            this.templates.Add("~/singleton/cast/dynamicproperty");
            this.templates.Add("~/singleton/dynamicproperty");
            this.templates.Add("~/singleton/cast/property/dynamicproperty");
            this.templates.Add("~/singleton/property/dynamicproperty");

            // Singleton-rooted forms are passed to LongPathParser as three arrays: the singleton
            // start, the navigation, key and cast groups that may follow it, and the dynamic
            // property endings.
            longPathParsers.Add(
                new LongPathParser(
                    new[] { "~/singleton" },
                    new[]
                    {
                        "/navigation/key",
                        "/cast/navigation/key",
                        "/navigation/cast",
                        "/navigation",
                    },
                    new[]
                    {
                        "/cast/dynamicproperty",
                        "/dynamicproperty",
                        "/cast/property/dynamicproperty",
                        "/property/dynamicproperty",
                    })
                );

            // Entity-set-rooted forms take only the start and the keyed dynamic property endings,
            // with no middle groups.
            longPathParsers.Add(
                new LongPathParser(
                    new[] { "~/entityset" },
                    new[]
                    {
                        "/key/cast/dynamicproperty",
                        "/key/dynamicproperty",
                        "/key/cast/property/dynamicproperty",
                        "/key/property/dynamicproperty",
                    })
                );
        }

        public IEnumerable<string> PathTemplates => templates;

        /// <summary>
        /// Accepts the path as soon as any parser accepts its template. ApiRoutingConvention calls
        /// this only after its exact lookup fails, and then marks the route as implicit.
        /// </summary>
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

            // A template outside the set passes only when the ImplicitRoute marker is in route
            // values; otherwise it is logged at info level and null is returned.
            if (!templates.Contains(path.PathTemplate) &&
                !routeContext.RouteData.Values.ContainsKey(RouteConstants.ImplicitRoute))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            return null;
        }
    }
}
