/*
 * Declares the result type of comparator filters and a partial comparator contract for finding
 * objects by value or key.
 */
using System.Collections.Generic;

using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts.Services
{
    /// <summary>
    /// Returned by IComparatorFilter.CheckChange. IgnoredSilent is a third outcome, separate from
    /// Ignored.
    /// </summary>
    public enum ChangeFilterResult
    {
        Accepted, Ignored, IgnoredSilent
    }

    public partial interface IBackupGraphComparator
    {
        /// <summary>
        /// Unlike IGraphComparator's version, this form takes no filter argument.
        /// </summary>
        GraphObject FindFirstByValue(IEnumerable<GraphObject> collection, GraphObject lookupValue, string objectType = null, bool treatDefaultsAsEmpty = true);

        IEnumerable<GraphObject> FindByKey(IEnumerable<GraphObject> collection, GraphObject lookupValue, string objectType = null);

        bool HasKeys(string objectType);
    }
}
