using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Set of operations allowing restoring historical changes. 
/// </summary>
public interface IRecordsReplay
{
    /// <summary>
    /// Applies structural properties changes. 
    /// </summary>
    void ApplyStructuredPropsChanges(GraphObject storedObject, IList<GraphObject> records, IEnumerable<string> excluded);

    /// <summary>
    /// Applies link change. 
    /// </summary>
    Task ApplyLinkChangesAsync(IList<GraphObject> storedLinks, IList<GraphObject> records, string linkProperty);

    /// <summary>
    /// Composes records into a change set. 
    /// </summary>
    GraphObject CreateRecordPatch(GraphObject liveEntity, GraphObject record, IEnumerable<string> ignoredProps);

    /// <summary>
    /// Apply all available history for a particular link.
    /// </summary>
    Task ApplyObjectHistoryAsync(GraphObject record, string linkProperty);
}
