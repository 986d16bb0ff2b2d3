/*
 * Routes OData requests that end at a navigation property reached through a keyed entity, choosing
 * an action whose name starts with the HTTP method. Like the other handlers, it pairs a
 * case-insensitive set of exact templates with two LongPathParser instances consulted by
 * CanHanldeImplicitly. SelectAction first requires an exact template or an "ImplicitRoute" route
 * value. It then filters the method, rejects $count on anything but GET, and finds the navigation
 * property in the last or second-to-last segment. The property's multiplicity decides which write
 * methods are allowed before the key is recorded on the route context.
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
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// Support paths like:
    /// ~/{entityset}/{key}/{NavProperty}
    /// ~/{entityset}/{key}/{entityCast}/{NavProperty}
    /// ~/{singleton}/{NavProperty}/{key}/{NavProperty}
    /// ~/{singleton}/{NavProperty}/{key}/{entityCast}/{NavProperty}
    /// ~/{singleton}/{entityCast}/{NavProperty}/{key}/{NavProperty}
    /// ~/{singleton}/{entityCast}/{NavProperty}/{key}/{entityCast}/{NavProperty}
    /// 
    /// GET, POST, PATCH, PUT and DELETE are accepted. POST is not allowed for single-valued
    /// navigation properties, PATCH and PUT are not allowed for collection-valued ones.
    /// </summary>
    internal sealed class NavigationPathHandler : IODataPathHandler
    {
        private readonly ILog logger;
        /// <summary>
        /// Holds six exact templates, all of which need a key before the final navigation property.
        /// </summary>
        private readonly HashSet<string> templates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<LongPathParser> longPathParsers = new List<LongPathParser>();

        public NavigationPathHandler(ILog logger)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.logger = logger;

            this.templates.Add("~/entityset/key/navigation");
            this.templates.Add("~/entityset/key/cast/navigation");

            this.templates.Add("~/singleton/navigation/key/navigation");
            this.templates.Add("~/singleton/navigation/key/cast/navigation");

            this.templates.Add("~/singleton/cast/navigation/key/navigation");
            this.templates.Add("~/singleton/cast/navigation/key/cast/navigation");

            longPathParsers.Add(new LongPathParser(
                prefixes: new[]
                {
                    "~/singleton" // 0
                }, body: new[]
                {
                    "/navigation/key", // 1
                    "/cast/navigation/key", // 2
                    "/navigation/cast", // 3
                    "/navigation" // 4
                }, suffixes: new[]
                {
                    "/navigation", // 5
                    "/cast/navigation", // 6
                    "/navigation/cast" // 7
                }));

            // Entity-set parser with no suffixes, because both body fragments already end in the
            // navigation property.
            longPathParsers.Add(new LongPathParser(
                prefixes: new[]
                {
                    "~/entityset"
                }, body: new[]
                {
                    "/key/navigation",
                    "/key/cast/navigation"
                }));
        }

        public IEnumerable<string> PathTemplates
        {
            get
            {
                return this.templates;
            }
        }

        /// <summary>
        /// Returns true at the first parser whose IsHandle accepts path.PathTemplate, otherwise
        /// false.
        /// </summary>
        public bool CanHanldeImplicitly(
            RouteContext routeContext,
            ODataPath path)
        {
            EnsureArg.IsNotNull(path, nameof(path));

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

            // Without an exact template match, the request still proceeds if the route values
            // contain an "ImplicitRoute" key; otherwise it is logged and declined.
            if (!templates.Contains(path.PathTemplate) &&
                !routeContext.RouteData.Values.ContainsKey("ImplicitRoute"))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            var method = routeContext.HttpContext.Request.Method;
            // Rejects methods outside GET, POST, PATCH, PUT and DELETE, for example HEAD or
            // OPTIONS.
            if (!IsSupportedMethod(routeContext.HttpContext.Request.Method))
            {
                logger.WarnFormat("GET,PATCH,POST,PUT only allowed for navigation property requests. {0}", method);
                return null;
            }

            var last = path.Segments.Last();
            // A path ending in $count is accepted for GET alone.
            if (last is CountSegment && !HttpMethods.IsGet(method))
            {
                logger.WarnFormat("$count allowed on GET requests only. {0}", method);
                return null;
            }

            // The property comes from the last segment, or from the one before it when the path
            // ends in something else such as $count or a cast. If neither is a
            // NavigationPropertySegment, the request is declined.
            var navProperty = (last as NavigationPropertySegment
                ?? path.Segments[^2] as NavigationPropertySegment)
                ?.NavigationProperty;
            if (navProperty is null)
            {
                logger.Warn("Navigation property not found");
                return null;
            }

            // Any multiplicity other than Many (one or zero-or-one) forbids POST, while a Many
            // property forbids PUT and PATCH; GET and DELETE pass either way.
            if (navProperty.TargetMultiplicity() != EdmMultiplicity.Many)
            {
                if (HttpMethods.IsPost(method))
                {
                    logger.Warn("POST not allowed for single-valued navigation property.");
                    return null;
                }
            }
            else
            {
                if (HttpMethods.IsPut(method) || HttpMethods.IsPatch(method))
                {
                    logger.Warn($"{method} not allowed for multi-valued navigation property.");
                    return null;
                }
            }

            // The last key is the one nearest the navigation property, for example the entity key
            // in ~/entityset/key/navigation.
            var keySegment = path.Segments.OfType<KeySegment>().LastOrDefault();
            routeContext.AddKeyRoute(keySegment);

            // The method text is used unchanged, so a DELETE request yields
            // "DELETENavigationAsync".
            return method + "NavigationAsync";
        }

        /// <summary>
        /// Admits GET, POST, PATCH, PUT and DELETE; limits that depend on multiplicity are applied
        /// later in SelectAction.
        /// </summary>
        private static bool IsSupportedMethod(string method)
        {
            return HttpMethods.IsGet(method)
                || HttpMethods.IsPost(method)
                || HttpMethods.IsPatch(method)
                || HttpMethods.IsPut(method)
                || HttpMethods.IsDelete(method);
        }
    }
}
