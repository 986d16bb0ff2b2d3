/*
 * Counts the entities reached through a navigation property, taking the parent id and the
 * navigation name from the path's last key and navigation segments.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

using EnsureThat;

using Microsoft.OData.UriParser;

using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class CountNavigationRequest : CountRequest
    {
        /// <summary>
        /// An instance of this class represents a request to count navigation.
        /// </summary>
        /// <param name="options">Query option.</param>
        public CountNavigationRequest(IQueryOptions options) : base(options)
        {
            var navProp = options.Path.LastOfType<NavigationPropertySegment>();
            var foreignKey = options.Path.LastOfType<KeySegment>();
            // EnsureThat throws an argument exception if either segment is missing or the path
            // does not target a navigator, so the request cannot exist without ParentId and
            // Relation.
            EnsureArg.IsNotNull(navProp);
            EnsureArg.IsNotNull(foreignKey);
            EnsureArg.IsTrue(options.Path.TargetType == TargetType.Navigator);
            ParentId = foreignKey.Keys.First().Value.ToString();
            Relation = navProp.Identifier;
        }


        public string ParentId { get; }
        public string Relation { get; }
    }

}
