/*
 * Contract for filtering comparison output, deciding per change and per property whether it
 * counts.
 */
using Microsoft.OData.Edm;

using Cyverex.ServiceManager.Backup.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts.Services
{
    public interface IComparatorFilter
    {
        /// <summary>
        /// Receives the change with its path and collection flag, and returns Accepted, Ignored or
        /// IgnoredSilent.
        /// </summary>
        ChangeFilterResult CheckChange(IEdmStructuredType objectType, GraphChange change, string path, bool collectionItem);

        bool IsIgnoredProperty(IEdmStructuredType objectType, string propertyName);
    }
}
