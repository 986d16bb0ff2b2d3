/*
 * Picks the controller action name for OData requests that end in a bound action, such as
 * "/123/RandomSeed". The constructor builds the fixed template set and the LongPathParser list.
 * PathTemplates exposes the templates, CanHanldeImplicitly tests a template against the parsers,
 * and SelectAction uses the fixed set plus the route data to accept or reject a request. An
 * accepted POST is then mapped to an entity, singleton or collection action name.
 */
using System;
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
    /// action path reequest wiil be handled by this. ex) "/123/RandomSeed"
    /// </summary>
    internal sealed class ActionPathHandler : IODataPathHandler
    {
        private readonly log4net.ILog logger;

        /// <summary>
        /// Compared ignoring case, so a template differing only in letter case still counts as
        /// supported in SelectAction.
        /// </summary>
        private readonly HashSet<string> templates = new(StringComparer.OrdinalIgnoreCase);

        private readonly List<LongPathParser> longPathParsers = new();

        public ActionPathHandler(log4net.ILog logger)
        {
            _ = EnsureThat.EnsureArg.IsNotNull(logger);

            this.logger = logger;

            this.templates.Add("~/entityset/key/cast/action");
            this.templates.Add("~/entityset/key/action");
            this.templates.Add("~/entityset/cast/action");
            this.templates.Add("~/entityset/action");
            this.templates.Add("~/singleton/action");
            this.templates.Add("~/singleton/cast/action");
            this.templates.Add("~/singleton/navigation/action");
            this.templates.Add("~/singleton/cast/navigation/action");
            this.templates.Add("~/singleton/navigation/key/action");
            this.templates.Add("~/singleton/cast/navigation/key/action");
            this.templates.Add("~/singleton/navigation/key/cast/action");
            this.templates.Add("~/singleton/cast/navigation/key/cast/action");

            // These parsers are the only thing CanHanldeImplicitly consults, so they decide which
            // templates outside the fixed set are accepted. The singleton parser gets a start
            // template, intermediate fragments and endings. The entityset parser gets a start and
            // one fragment list. How the fragments combine is decided inside LongPathParser.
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
                        "/navigation/key/cast/action",
                        "/navigation/key/action",

                        "/navigation/action",
                        "/action",

                        "/cast/navigation/key/cast/action",
                        "/cast/navigation/key/action",

                        "/cast/navigation/action",
                        "/cast/action",
                    })
                );

            longPathParsers.Add(
                new LongPathParser(
                    new[] { "~/entityset" },
                    new []
                    {
                        "/action",
                        "/cast/action",
                        "/key/cast/action",
                        "/key/action",
                    })
                );
        }

        public IEnumerable<string> PathTemplates => templates;

        /// <summary>
        /// Returns true as soon as any parser accepts the path template. The route context is not
        /// read here.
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

            // A template outside the fixed set is still allowed when the route data carries the
            // ImplicitRoute key. Only when both checks fail is null returned and the request left
            // unhandled here.
            if (!templates.Contains(path.PathTemplate) &&
                !routeContext.RouteData.Values.ContainsKey(RouteConstants.ImplicitRoute))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            var method = routeContext.HttpContext.Request.Method;
            // Actions are invoked only by POST. Any other verb is logged and rejected with null.
            if (!HttpMethods.IsPost(method))
            {
                logger.WarnFormat("Method not supported: {0}", method);
                return null;
            }

            // The last key wins and is copied into the route values. For example,
            // "~/singleton/navigation/key/action" has a key, so it maps to the entity action, just
            // like "~/entityset/key/action".
            if (path.Segments.OfType<KeySegment>().LastOrDefault() is KeySegment keySegment)
            {
                routeContext.AddKeyRoute(keySegment);

                return "ExecuteEntityActionAsync";
            }

            // Looks at the last typed segment before the action; a singleton there means the action
            // is bound to the singleton itself.
            if (path.Path.LastOrDefault(item => item.EdmType != null && item is not OperationSegment) is SingletonSegment)
            {
                return "ExecuteSingletonActionAsync";
            }

            // Reached when there is no key and the singleton check fails. Examples are
            // "~/entityset/action" and "~/singleton/navigation/action", where the navigation
            // segment is the last typed segment.
            return "ExecuteCollectionActionAsync";
        }
    }
}
