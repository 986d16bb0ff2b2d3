using System.Linq;

using Cyverex.ServiceManager.Configuration.Routing.Extensions;

using EnsureThat;

using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Configuration.Routing.Path
{
    /// <summary>
    /// Provides a set of static methods.
    /// </summary>
    public static class RouteExtensions
    {
        /// <summary>
        /// Add a key route.
        /// </summary>
        /// <param name="routeContext">The route context to update.</param>
        /// <param name="path">The Odata path.</param>
        public static void AddKeyRoute(this RouteContext routeContext, Microsoft.AspNet.OData.Routing.ODataPath path)
        {
            // We get last segment of type KeySegment
            AddKeyRoute(routeContext, path.Segments.OfType<KeySegment>().LastOrDefault());
        }

        /// <summary>
        /// Add a key route.
        /// </summary>
        /// <param name="routeContext">The route context to update.</param>
        /// <param name="keySegment">The key segment.</param>
        public static void AddKeyRoute(this RouteContext routeContext, KeySegment keySegment)
        {
            // A null segment or context is silently ignored, so a path with no key segment adds
            // nothing to route data.
            if (keySegment != null && routeContext != null)
            {
                // Key values land under "key", or under "key" plus the key name when the entity
                // key is composite.
                AddKeyRouteImpl(routeContext, keySegment, RouteConstants.Key);
            }
        }

        /// <summary>
        /// Add a related key route.
        /// </summary>
        /// <param name="routeContext">The route context to update.</param>
        /// <param name="keySegment">The related key segment.</param>
        public static void AddRelatedKeyRoute(this RouteContext routeContext, KeySegment keySegment)
        {
            if (keySegment != null && routeContext != null)
            {
                // Same naming rule as the entity key, but under "relatedKey" so both keys can
                // coexist in one route.
                AddKeyRouteImpl(routeContext, keySegment, RouteConstants.RelatedKey);
            }
        }

        /// <summary>
        /// Add navigation property route.
        /// </summary>
        /// <param name="routeContext">The route context to update.</param>
        /// <param name="navigationProperty">The navigation property name.</param>
        public static void AddNavigationPropertyRoute(this RouteContext routeContext, string navigationProperty)
        {
            _ = EnsureArg.IsNotNull(routeContext, nameof(routeContext));
            _ = EnsureArg.IsFalse(string.IsNullOrWhiteSpace(navigationProperty), nameof(navigationProperty));

            // Overwrites any earlier navigation property value in route data; only one is kept per
            // request.
            routeContext.RouteData.Values[RouteConstants.NavigationProperty] = navigationProperty;
        }

        /// <summary>
        /// Add property route.
        /// </summary>
        /// <param name="routeContext">The route context to update.</param>
        /// <param name="property">The property name.</param>
        public static void AddPropertyRoute(this RouteContext routeContext, string property)
        {
            _ = EnsureArg.IsNotNull(routeContext, nameof(routeContext));
            _ = EnsureArg.IsFalse(string.IsNullOrWhiteSpace(property), nameof(property));

            // Overwrites any earlier property value in route data; only one is kept per request.
            routeContext.RouteData.Values[RouteConstants.Property] = property;
        }

        /// <summary>
        /// Add key.
        /// </summary>
        /// <param name="routeContext">The route context.</param>
        /// <param name="keySegment">The key segment.</param>
        /// <param name="key">The key.</param>
        private static void AddKeyRouteImpl(RouteContext routeContext, KeySegment keySegment, string key)
        {
            // Assumes the segment is typed as an entity; any other type leaves this null and the
            // key lookup below throws.
            IEdmEntityType entityType = keySegment.EdmType as IEdmEntityType;

            // Counted once up front because the naming of a declared key part depends on whether
            // the key is composite.
            int keyCount = keySegment.Keys.Count();
            foreach (var kvp in keySegment.Keys)
            {
                string routeKey = null;
                // Segment keys not in the declared entity key may still be accepted if they name a
                // structural property.
                if (entityType.Key().FirstOrDefault(c => c.Name == kvp.Key) == null)
                {
                    if (entityType.Properties().OfType<IEdmStructuralProperty>().FirstOrDefault(c => c.Name == kvp.Key) == null)
                    {
                        // A segment key that is neither a key part nor a structural property of
                        // the type is rejected.
                        throw new System.InvalidOperationException();
                    }

                    // Non-key properties are always suffixed, e.g. prefix "key" and property
                    // "Code" give "keyCode".
                    routeKey = key + kvp.Key;
                }
                else
                {
                    // Single key gives plain "key"; composite key with parts "A" and "B" gives
                    // "keyA" and "keyB".
                    routeKey = keyCount > 1 ? key + kvp.Key : key;
                }

                routeContext.RouteData.Values[routeKey] = kvp.Value;
            }
        }

        /// <summary>
        /// Constants
        /// </summary>
        private static class RouteConstants
        {
            public const string Key = "key";
            public const string RelatedKey = "relatedKey";
            public const string NavigationProperty = "navigationProperty";
            public const string Property = "property";
        }
    }
}
