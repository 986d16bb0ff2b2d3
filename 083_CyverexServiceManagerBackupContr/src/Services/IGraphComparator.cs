/*
 * Contract for comparing graph objects: full object comparison into a report, and presence checks
 * and lookups within collections.
 */
using System.Collections.Generic;

using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts.Services;

public interface IGraphComparator
{
    /// <summary>
    /// Returns a GraphCompareReport. The optional filter and treatDefaultsAsEmpty flag are passed
    /// the same way to the other methods here.
    /// </summary>
    GraphCompareReport CompareObjects(GraphObject left, GraphObject right, bool incremental, string objectType = null, IComparatorFilter filter = null, bool treatDefaultsAsEmpty = true);

    /// <summary>
    /// Checks added and removed values against a collection and returns them split in a
    /// PresenceCheckResult.
    /// </summary>
    PresenceCheckResult CheckPresence(IEnumerable<GraphObject> collection, IEnumerable<GraphObject> addedValues, IEnumerable<GraphObject> removedValues, string objectType = null, IComparatorFilter filter = null, bool treatDefaultsAsEmpty = true);

    GraphObject FindFirstByValue(IEnumerable<GraphObject> collection, GraphObject lookupValue, string objectType = null, IComparatorFilter filter = null, bool treatDefaultsAsEmpty = true);

    IEnumerable<GraphObject> FindByKey(IEnumerable<GraphObject> collection, GraphObject lookupValue, string objectType = null);

    bool HasKeys(string objectType);
}
