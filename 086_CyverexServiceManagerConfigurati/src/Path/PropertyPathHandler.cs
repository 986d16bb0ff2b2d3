/*
 * Decides whether an OData path that addresses a structural property of a keyed entity or a
 * singleton can be routed, and builds the action name from the HTTP method. It keeps a
 * case-insensitive set of sixteen explicit templates, plus two LongPathParser instances that only
 * CanHanldeImplicitly consults. SelectAction admits a path through that set or an "ImplicitRoute"
 * route value. It then picks one of three helpers by how the template ends: a $count or $value
 * ending, a trailing cast, or a bare property. Each helper extracts the property and applies its
 * own per-method rules; on success the key and property name are added to the route.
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
    /// GET ~/{entityset}/{key}/{property}
    /// GET ~/{entityset}/{key}/{entityCast}/{property}
    /// GET ~/{entityset}/{key}/{property}/{entityCast}
    /// GET ~/{entityset}/{key}/{entityCast}/{property}/{entityCast}
    /// GET ~/{entityset}/{key}/{property}/$count
    /// GET ~/{entityset}/{key}/{entityCast}/{property}/$count
    /// GET ~/{entityset}/{key}/{property}/$value
    /// GET ~/{entityset}/{key}/{entityCast}/{property}/$value
    /// GET ~/{entityset}/{key}/{property}/{entityCast}/$value
    /// GET ~/{entityset}/{key}/{entityCast}/{property}/{entityCast}/$value
    /// 
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{property}
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{entityCast}/{property}
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{property}/{entityCast}
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{entityCast}/{property}/{entityCast}
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{property}/$count
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{entityCast}/{property}/$count
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{property}/$value
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{entityCast}/{property}/$value
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{property}/{entityCast}/$value
    /// GET|DELETE|PATCH|PUT|POST ~/{singleton}/{entityCast}/{property}/{entityCast}/$value
    /// </summary>
    internal sealed class PropertyPathHandler : IODataPathHandler
    {
        private readonly ILog logger;
        /// <summary>
        /// Exact templates are compared without regard to case; both PathTemplates and SelectAction
        /// use this set.
        /// </summary>
        private readonly HashSet<string> templates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only CanHanldeImplicitly reads these parsers.
        /// </summary>
        private readonly List<LongPathParser> longPathParsers = new List<LongPathParser>();

        public PropertyPathHandler(ILog logger)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.logger = logger;

            // Every entity-set template carries a key before the property; the singleton block
            // below mirrors the same shapes without one.
            this.templates.Add("~/entityset/key/property");
            this.templates.Add("~/entityset/key/cast/property");
            this.templates.Add("~/entityset/key/property/cast");
            this.templates.Add("~/entityset/key/cast/property/cast");

            // These repeat the four shapes above with "/$value" appended.
            this.templates.Add("~/entityset/key/property/$value");
            this.templates.Add("~/entityset/key/cast/property/$value");
            this.templates.Add("~/entityset/key/property/cast/$value");
            this.templates.Add("~/entityset/key/cast/property/cast/$value");

            this.templates.Add("~/singleton/property");
            this.templates.Add("~/singleton/cast/property");
            this.templates.Add("~/singleton/property/cast");
            this.templates.Add("~/singleton/cast/property/cast");

            this.templates.Add("~/singleton/property/$value");
            this.templates.Add("~/singleton/cast/property/$value");
            this.templates.Add("~/singleton/property/cast/$value");
            this.templates.Add("~/singleton/cast/property/cast/$value");

            // Singleton long paths combine navigation-and-key body fragments with property
            // suffixes, and pass "/$value" as the numbers fragment.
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
                    "/property",
                    "/cast/property",
                    "/property/cast",
                    "/cast/property/cast"
                },
                numbers: new[]
                {
                    "/$value"
                }));

            // Entity-set long paths give key-and-property bodies and the "/$value" numbers
            // fragment, with no suffixes argument.
            longPathParsers.Add(new LongPathParser(
                prefixes: new[]
                {
                    "~/entityset"
                }, body: new[]
                {
                    "/key/property",
                    "/key/cast/property",
                    "/key/property/cast",
                    "/key/cast/property/cast"
                },
                numbers: new[]
                {
                    "/$value"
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
            // routeContext is neither checked nor used; the result depends only on the path
            // template.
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

            // A path is admitted by an explicit template, or by any "ImplicitRoute" entry in the
            // route values regardless of its value. Otherwise it is logged and rejected with null.
            if (!templates.Contains(path.PathTemplate) &&
                !routeContext.RouteData.Values.ContainsKey("ImplicitRoute"))
            {
                logger.InfoFormat("Unsupported template: {0}", path.PathTemplate);
                return null;
            }

            var method = routeContext.HttpContext.Request.Method;

            IEdmStructuralProperty property = null;
            // The order of the tests matters. "~/singleton/property/cast/$value" ends in
            // "/$value", so it takes this first branch even though it contains a cast. Each helper
            // logs and returns false to reject the request.
            if (path.PathTemplate.EndsWith("/$count") || path.PathTemplate.EndsWith("/$value"))
            {
                if (!GetCountOrValueProperty(method, path, out property))
                {
                    return null;
                }
            }
            else if (path.PathTemplate.EndsWith("/cast"))
            {
                // Only the property is kept from this call; the computed cast type is discarded.
                if (!GetCastProperty(method, path, out property, out var _))
                {
                    return null;
                }
            }
            else if (!GetProperty(method, path, out property))
            {
                // Anything not ending in $count, $value or a cast is treated as a bare property
                // path.
                return null;
            }

            // Unlike the function handler, this takes the last key anywhere in the path, without
            // comparing it against navigation segments. Singleton paths without a key add nothing
            // here.
            var keySegment = path.Segments.OfType<KeySegment>().LastOrDefault();
            if (keySegment is not null)
            {
                routeContext.AddKeyRoute(keySegment);
            }

            // Only the property's name goes onto the route, not its type or any cast.
            routeContext.AddPropertyRoute(property.Name);

            // The request method string is used as it arrives, so a DELETE request yields
            // "DELETEPropertyAsync".
            return method + "PropertyAsync";
        }

        private bool GetCountOrValueProperty(
            string method,
            ODataPath path,
            out IEdmStructuralProperty property)
        {
            // The out value is cleared first, so a false return leaves it null.
            property = null;

            // Only GET is accepted for both the $count and the $value ending.
            if (!HttpMethods.IsGet(method))
            {
                logger.WarnFormat("$count allowed on GET requests only. {0}", method);
                return false;
            }

            // The property sits before $count or $value, or before a cast segment that precedes it.
            var segment = path.Segments[^2] is TypeSegment ? path.Segments[^3] : path.Segments[^2];
            // For ~/singleton/cast/property/cast/$value, Segments[^2] is the cast TypeSegment, so
            // Segments[^3] is taken as the property. For ~/singleton/property/$value, Segments[^2]
            // is the property itself.
            property = ((PropertySegment)segment).Property;

            return true;
        }

        private bool GetCastProperty(
            string method,
            ODataPath path,
            out IEdmStructuralProperty property,
            out IEdmComplexType cast)
        {
            // The property is read from the segment just before the trailing cast, and before the
            // method check, so it is assigned even when the method is then refused.
            property = ((PropertySegment)path.Segments[^2])?.Property;
            cast = default;

            // DELETE is not among the allowed methods, so a cast path never reaches a delete
            // action.
            if (!IsSupportedCastMethod(method))
            {
                logger.WarnFormat("Cast allowed on GET,PATCH,PUT,POST requests only. {0}", method);
                return false;
            }

            // PATCH needs a single-valued property and POST needs a collection; GET and PUT pass
            // without a type check.
            if (HttpMethods.IsPatch(method))
            {
                if (property.Type.IsCollection())
                {
                    logger.WarnFormat("PATCH is not allowed on collection properties. {0}", property.Name);
                    return false;
                }
            }
            else if (HttpMethods.IsPost(method))
            {
                if (!property.Type.IsCollection())
                {
                    logger.WarnFormat("POST allowed on collection properties only. {0}", property.Name);
                    return false;
                }
            }

            // The cast type comes from the last segment. For a collection it is the complex
            // definition of the element type; otherwise the segment's type itself is taken as
            // complex.
            var t = path.Segments.Last().EdmType;
            cast = t.TypeKind == EdmTypeKind.Collection
                ? ((IEdmCollectionType)t).ElementType.AsComplex().ComplexDefinition()
                : (IEdmComplexType)t;

            return true;
        }

        private bool GetProperty(
            string method,
            ODataPath path,
            out IEdmStructuralProperty property)
        {
            // On a bare property path, the last segment itself must be the property.
            property = ((PropertySegment)path.Segments.Last()).Property;

            // DELETE needs a nullable property, PATCH a non-collection and POST a collection. GET,
            // PUT and any other method pass without a check.
            if (HttpMethods.IsDelete(method))
            {
                if (!property.Type.IsNullable)
                {
                    logger.WarnFormat("DELETE allowed on nullable properties only. {0}", property.Name);
                    return false;
                }
            }
            else if (HttpMethods.IsPatch(method))
            {
                if (property.Type.IsCollection())
                {
                    logger.WarnFormat("PATCH is not allowed on collection properties. {0}", property.Name);
                    return false;
                }
            }
            else if (HttpMethods.IsPost(method))
            {
                if (!property.Type.IsCollection())
                {
                    logger.WarnFormat("POST allowed on collection properties only. {0}", property.Name);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// These four methods are accepted on cast paths; any other method, DELETE included, is
        /// rejected by GetCastProperty.
        /// </summary>
        private static bool IsSupportedCastMethod(string method)
        {
            return HttpMethods.IsGet(method)
                || HttpMethods.IsPatch(method)
                || HttpMethods.IsPut(method)
                || HttpMethods.IsPost(method);
        }
    }
}
