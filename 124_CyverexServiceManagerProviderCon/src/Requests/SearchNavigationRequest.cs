using Cyverex.ServiceManager.Provider.Contracts.Query;
using EnsureThat;
using Microsoft.OData;
using Microsoft.OData.Edm;
using System;
using System.Linq;
using System.Text.Json;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Navigation read request
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Requests.SearchRequest" />
    public class SearchNavigationRequest : SearchRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SearchNavigationRequest"/> class.
        /// </summary>
        /// <param name="options">The OData query options.</param>
        public SearchNavigationRequest(IQueryOptions options) : base(options)
        {
            // The last navigation segment names the property being read; if there is none, the
            // null check below throws.
            var navSeg = options.Path.LastOfType<Microsoft.OData.UriParser.NavigationPropertySegment>();
            EnsureArg.IsNotNull(navSeg);

            // Only navigator paths are accepted, so plain entity-set or entity paths fail here.
            EnsureArg.IsTrue(options.Path.TargetType == TargetType.Navigator);

            // Only the first key of the last key segment becomes ParentId. Without a key segment,
            // ParentId stays null.
            var keySeg = options.Path.LastOfType<Microsoft.OData.UriParser.KeySegment>();
            if (keySeg is not null)
                ParentId = keySeg.Keys.First().Value.ToString();

            PropertyName = navSeg.Identifier;
            Property = navSeg?.NavigationProperty;
        }

        /// <summary>
        /// Gets the parent identifier.
        /// </summary>
        /// <value>
        /// The parent identifier.
        /// </value>
        public string? ParentId { get; }

        /// <summary>
        /// Name of the property
        /// </summary>
        public string? PropertyName { get; }

        /// <summary>
        /// Property metadate
        /// </summary>
        public IEdmNavigationProperty? Property { get; }
    }
}
