using System;
using System.Linq;

using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;

using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions
{
    /// <summary>
    /// Helper methods for <see cref="IRequestPath"/> path.
    /// </summary>
    public static class AdPathExtensions
    {
        /// <summary>
        /// Extract search partition from search request path.
        /// </summary>
        /// <param name="path">Search request path.</param>
        /// <returns>Partition search request path.</returns>
        public static string? GetPartitionId(this IRequestPath path)
        {
            // Partition ids may come from either the AD partition type or the managed partition
            // type; the last matching key segment wins, so a nested path yields its innermost
            // partition. A null path gives null.
            var key = path?.LastKeySegmentByType("microsoft.ad.msAdPartition", "cyverex.graph.managedPartition");
            if (key == null)
                return null;
            // Takes the first non-null key value as text; a segment whose keys are all null yields
            // null rather than an empty string.
            return key.Keys.Select(x => x.Value?.ToString()).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// Extract search forest from search request path.
        /// </summary>
        /// <param name="path">Search request path.</param>
        /// <returns>Forest search request path.</returns>
        public static string? GetForestId(this IRequestPath path)
        {
            // Only the last forest key segment counts, so the innermost forest in the path is
            // used.
            var key = path?.LastKeySegmentByType("microsoft.ad.msAdForest");
            if (key == null)
                return null;
            return key.Keys.Select(x => x.Value?.ToString()).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// Extract search request path.
        /// </summary>
        /// <param name="path">Search request path.</param>
        /// <returns>Search request path.</returns>
        public static string? GetDirectoryObjectId(this IRequestPath path)
        {
            // Only the last directoryObject key segment counts, so for a path that walks through
            // several objects this returns the deepest one.
            var key = path?.LastKeySegmentByType("microsoft.ad.directoryObject");
            if (key == null)
                return null;
            return key.Keys.Select(x => x.Value?.ToString()).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// Check if this request path is active directory provider search.
        /// </summary>
        /// <param name="path">Search request path.</param>
        /// <returns>Boolean.</returns>
        public static bool IsActiveDirectory(this IRequestPath path)
        {
            // Throws on a null path, unlike the id getters, which return null for it.
            return path.FirstLiteral.Equals("msAd", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check if this request path is active directory recycle bin.
        /// </summary>
        /// <param name="path">Search request path.</param>
        /// <returns>true if is recycle bin.</returns>
        public static bool IsRecycleBin(this IRequestPath path)
        {
            // Both the navigation name and the msAdRecycleBin type must match, so another property
            // of that type is not taken as the recycle bin.
            if (path.IsActiveDirectory())
                return string.Equals("recycleBin", path.GetSegments().FirstOrDefault(x => x is NavigationPropertySegment nps && nps.EdmType.FullTypeName() == "microsoft.ad.msAdRecycleBin")?.Identifier, StringComparison.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Check if this request path is active directory deleted objects container.
        /// </summary>
        /// <param name="path">Search request path.</param>
        /// <returns>true if is deleted objects.</returns>
        public static bool IsAdDeletedObjects(this IRequestPath path)
        {
            // Compares the element type, so a collection navigation of directoryObject matches;
            // only the first such segment is checked, so a later deletedObjects segment is missed.
            if (path.IsActiveDirectory())
                return string.Equals("deletedObjects", path.GetSegments().FirstOrDefault(x => x is NavigationPropertySegment nps && nps.EdmType.AsElementType().FullTypeName() == "microsoft.ad.directoryObject")?.Identifier, StringComparison.OrdinalIgnoreCase);
            return false;
        }
    }
}
