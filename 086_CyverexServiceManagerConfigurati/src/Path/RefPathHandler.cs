/*
 * Routes OData $ref requests, which read, create or remove links along a navigation property, to
 * GetLinkAsync, CreateLinkAsync or DeleteLinkAsync. Exact templates live in a case-insensitive
 * dictionary that also records whether each one ends with a related key, and two LongPathParser
 * instances back CanHanldeImplicitly. SelectAction checks the method before anything else. It then
 * takes the related-key flag either from the dictionary or, for an implicit route, from whether
 * the last segment is a key. Finally, it locates the NavigationPropertyLinkSegment, records the
 * first key, the navigation property name and any related key on the route context, and maps the
 * method to an action name.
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
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// Support paths like:
    /// DELETE ~/{entityset}/{key}/{navigation}/$ref
    /// DELETE ~/{entityset}/{key}/{navigation}/{related key}/$ref
    /// DELETE ~/{entityset}/{key}/{entityCast}/$ref
    /// DELETE ~/{entityset}/{key}/{entityCast}/{related key}/$ref
    /// 
    /// DELETE ~/{singleton}/{navigation}/{key}/{entityCast}/$ref
    /// DELETE ~/{singleton}/{navigation}/{key}/$ref
    /// DELETE ~/{singleton}/{entityCast}/{key}/{entityCast}/$ref
    /// DELETE ~/{singleton}/{entityCast}/{key}/$ref
    /// DELETE ~/{singleton}/{navigation}/{key}/{entityCast}/{relatedKey}/$ref
    /// DELETE ~/{singleton}/{navigation}/{key}/{relatedKey}/$ref
    /// DELETE ~/{singleton}/{entityCast}/{key}/{entityCast}/{relatedKey}/$ref
    /// DELETE ~/{singleton}/{entityCast}/{key}/{relatedKey}/$ref
    /// 
    /// 
    /// GET ~/{entityset}/{key}/{navigation}/$ref
    /// GET ~/{entityset}/{key}/{entityCast}/$ref
    /// GET ~/{entityset}/{key}/{entityCast}/{navigation}/$ref
    /// GET ~/{entityset}/{key}/{navigation}/{entityCast}/$ref
    /// 
    /// GET ~/{singleton}/{navigation}/$ref
    /// GET ~/{singleton}/{navigation}/{entityCast}/$ref
    /// GET ~/{singleton}/{navigation}/{key}/$ref
    /// GET ~/{singleton}/{navigation}/{key}/{entityCast}/$ref
    /// GET ~/{singleton}/{entityCast}/{navigation}/$ref
    /// GET ~/{singleton}/{entityCast}/{navigation}/{entityCast}/$ref
    /// GET ~/{singleton}/{entityCast}/{navigation}/{key}/$ref
    /// GET ~/{singleton}/{entityCast}/{navigation}/{key}/{entityCast}/$ref
    /// 
    /// GET ~/{singleton}/{navigation}/{key}/$ref?$id={relatedKey}
    /// GET ~/{singleton}/{navigation}/{key}/{entityCast}/$ref?$id={relatedKey}
    /// GET ~/{singleton}/{entityCast}/{navigation}/{key}/$ref?$id={relatedKey}
    /// GET ~/{singleton}/{navigation}/{entityCast}/$ref?$id={relatedKey}
    /// 
    /// PUT|POST ~/{singleton}/{navigation}/$ref
    /// PUT|POST ~/{singleton}/{navigation}/{entityCast}/$ref
    /// PUT|POST ~/{singleton}/{entityCast}/{navigation}/$ref
    /// PUT|POST ~/{singleton}/{entityCast}/{navigation}/{entityCast}/$ref
    /// </summary>
    internal sealed class RefPathHandler : IODataPathHandler
    {
        private readonly ILog logger;

        /// <summary>
        /// Maps each template to hasRelatedKey, which is true when a key follows the linked
        /// navigation property; that flag limits the request to DELETE.
        /// </summary>
        private readonly Dictionary<string, bool> templates =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Read only by CanHanldeImplicitly.
        /// </summary>
        private readonly List<LongPathParser> longPathParsers = new List<LongPathParser>();

        public RefPathHandler(ILog logger)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.logger = logger;

            //              template, hasRelatedKey
            this.templates.Add("~/entityset/key/navigation/$ref", false);
            this.templates.Add("~/entityset/key/cast/navigation/$ref", false);
            // In these true entries a trailing key follows the navigation property; Dictionary.Add
            // would throw on a repeated template, unlike the sets in the other handlers.
            this.templates.Add("~/entityset/key/navigation/key/$ref", true);
            this.templates.Add("~/entityset/key/cast/navigation/key/$ref", true);

            //                                                           template, hasRelatedKey
            this.templates.Add("~/singleton/navigation/key/navigation/$ref", false);
            this.templates.Add("~/singleton/navigation/key/cast/navigation/$ref", false);
            this.templates.Add("~/singleton/cast/navigation/key/navigation/$ref", false);
            this.templates.Add("~/singleton/cast/navigation/key/cast/navigation/$ref", false);
            // Singleton related-key variants: the same four shapes as above, with a key after the
            // last navigation property.
            this.templates.Add("~/singleton/navigation/key/navigation/key/$ref", true);
            this.templates.Add("~/singleton/navigation/key/cast/navigation/key/$ref", true);
            this.templates.Add("~/singleton/cast/navigation/key/navigation/key/$ref", true);
            this.templates.Add("~/singleton/cast/navigation/key/cast/navigation/key/$ref", true);

            // Singleton parser whose suffixes end in $ref, one of them being "$ref" alone.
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
                    "/navigation/$ref",
                    "/cast/navigation/$ref",
                    "$ref"
                }));

            // Entity-set parser whose body fragments mirror the four entity-set templates above.
            longPathParsers.Add(new LongPathParser(
                prefixes: new[]
                {
                    "~/entityset"
                }, body: new[]
                {
                    "/key/navigation/$ref",
                    "/key/cast/navigation/$ref",
                    "/key/navigation/key/$ref",
                    "/key/cast/navigation/key/$ref"
                }));
        }

        /// <summary>
        /// Exposes the dictionary's key collection, not a copy.
        /// </summary>
        public IEnumerable<string> PathTemplates
        {
            get
            {
                return this.templates.Keys;
            }
        }

        /// <summary>
        /// Returns true at the first parser whose IsHandle accepts path.PathTemplate.
        /// </summary>
        public bool CanHanldeImplicitly(RouteContext routeContext, ODataPath path)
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
        public string SelectAction(RouteContext routeContext, ODataPath path)
        {
            EnsureArg.IsNotNull(routeContext, nameof(routeContext));
            EnsureArg.IsNotNull(path, nameof(path));

            var method = routeContext.HttpContext.Request.Method;
            // Unlike the other handlers, the method is checked before the template, so PATCH is
            // refused even for a known template.
            if (!IsSupportedMethod(method))
            {
                logger.WarnFormat("Method '{0}' is not supported for template: {1}", method, path.PathTemplate);
                return null;
            }

            bool hasRelatedKey;
            // An implicit route has no dictionary entry, so the flag is inferred: a path whose
            // last segment is a KeySegment is treated as having a related key.
            if (routeContext.RouteData.Values.ContainsKey("ImplicitRoute"))
            {
                hasRelatedKey = path.Segments.LastOrDefault() is KeySegment;
            }
            else if (!templates.TryGetValue(path.PathTemplate, out hasRelatedKey))
            {
                logger.WarnFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            // Related-key paths accept only DELETE; GET, PUT and POST on them return null.
            if (hasRelatedKey && !HttpMethods.IsDelete(method))
            {
                logger.WarnFormat("Template supported on DELETE only: {0}", path.PathTemplate);
                return null;
            }

            KeySegment relatedKey = null;
            IEdmNavigationProperty navigationProperty;
            // With a related key, the segments must end in a NavigationPropertyLinkSegment
            // followed by a KeySegment; without one, the link segment must come last. A mismatch
            // leaves navigationProperty or relatedKey null, and the request is declined.
            if (hasRelatedKey)
            {
                navigationProperty = (path.Segments[^2] as NavigationPropertyLinkSegment)?.NavigationProperty;
                relatedKey = path.Segments.Last() as KeySegment;
                if (relatedKey is null)
                {
                    logger.WarnFormat("Unable to get related key. {0}", path.PathTemplate);
                    return null;
                }
            }
            else
            {
                navigationProperty = (path.Segments.Last() as NavigationPropertyLinkSegment)?.NavigationProperty;
            }

            if (navigationProperty is null)
            {
                logger.WarnFormat("Unable to get navigation property. {0}", path.PathTemplate);
                return null;
            }

            // FirstOrDefault picks the outermost key, so in ~/entityset/key/navigation/key/$ref
            // the entity's key is recorded here, while the trailing key goes to AddRelatedKeyRoute
            // below.
            var keySegment = path.Segments.OfType<KeySegment>().FirstOrDefault();
            if (keySegment is not null)
            {
                routeContext.AddKeyRoute(keySegment);
            }
            // The navigation property name is recorded whether or not a key exists.
            routeContext.AddNavigationPropertyRoute(navigationProperty.Name);

            if (relatedKey is not null)
            {
                routeContext.AddRelatedKeyRoute(relatedKey);
            }

            return GetActioName(method);
        }

        /// <summary>
        /// GET, PUT, POST and DELETE pass; PATCH is not among them.
        /// </summary>
        private static bool IsSupportedMethod(string method)
        {
            return HttpMethods.IsGet(method)
                || HttpMethods.IsPut(method)
                || HttpMethods.IsPost(method)
                || HttpMethods.IsDelete(method);
        }

        /// <summary>
        /// GET maps to GetLinkAsync, DELETE to DeleteLinkAsync, and PUT and POST both to
        /// CreateLinkAsync, because IsSupportedMethod has already excluded every other method.
        /// </summary>
        private static string GetActioName(string method)
        {
            if (HttpMethods.IsGet(method))
            {
                return "GetLinkAsync";
            }

            if (HttpMethods.IsDelete(method))
            {
                return "DeleteLinkAsync";
            }

            return "CreateLinkAsync";
        }
    }
}
