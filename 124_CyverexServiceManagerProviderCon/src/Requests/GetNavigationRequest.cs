/*
 * Reads what a navigation property reaches from a parent entity, which is identified by the path's
 * last key and navigation segments.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using EnsureThat;

using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class GetNavigationRequest : GetObjectRequest
    {
        public GetNavigationRequest(IQueryOptions options) : base(options)
        {
            var navProp = options.Path.LastOfType<NavigationPropertySegment>();
            var foreignKey = options.Path.LastOfType<KeySegment>();
            EnsureArg.IsNotNull(navProp);
            EnsureArg.IsNotNull(foreignKey);
            EnsureArg.IsTrue(options.Path.TargetType == TargetType.Navigator);
            Property = navProp?.NavigationProperty;
            // Only the first key value is used, rendered with ToString, so a composite key
            // contributes just its first part.
            ParentEntityId = foreignKey.Keys.First().Value.ToString();
            PropertyName = navProp.Identifier;
        }
        public string ParentEntityId { get; }
        public string PropertyName { get; }
        public IEdmNavigationProperty Property { get; }
    }

}
