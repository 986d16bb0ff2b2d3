using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts.Services;

/// <summary>
/// Internal comparison over the public comparator, also used to check LastState writes for changes.
/// </summary>
public interface IBackupGraphComparatorInternal : IBackupGraphComparator
{
    /// <summary>
    /// Compares left component against the right component. The result is a patch that makes the right from the left.
    /// </summary> 
    GraphCompareReport Compare(GraphObject left, GraphObject right, bool incremental, string objectType = default, bool useUndeleteAnnotations = default);

    /// <summary>
    /// Checks only the selected properties. Incremental mode and undelete annotations change what
    /// counts as a change.
    /// </summary>
    bool CheckChanges(LastStateWriteResult stateWriteResult, IEnumerable<string> propertySelection, bool incremental, bool useUndeleteAnnotations = default);
}
