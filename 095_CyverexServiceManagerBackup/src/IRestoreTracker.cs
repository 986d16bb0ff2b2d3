using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup;

/// <summary>
/// Keeps track of restored objects to maintain stable identifiers.
/// </summary>
public interface IRestoreTracker
{
    /// <summary>
    /// Delete object
    /// </summary>
    Task DeleteAsync(string path, RestoreContext context);

    /// <summary>
    /// Update object
    /// </summary>
    Task<UpdateResponse> UpdateAsync(string path, GraphObject patch, RestoreContext context);

    /// <summary>
    /// Update object, suppress exceptions. 
    /// </summary>
    Task<RequestExecutionResult<UpdateResponse>> TryUpdateAsync(string path, GraphObject patch, RestoreContext context);

    /// <summary>
    /// Create object
    /// </summary>
    Task<GraphObject> CreateAsync(string path, GraphObject entity, RestoreContext context);

    /// <summary>
    /// Create or update link
    /// </summary>
    Task LinkAsync(LinkPair linkPair, RestoreContext context);

    /// <summary>
    /// Delete link
    /// </summary>
    Task UnLinkAsync(LinkPair linkPair, RestoreContext context);

    /// <summary>
    /// Undelete object
    /// </summary>
    Task<GraphObject> UndeleteAsync(string path, Func<Task<GraphObject>> undeleteAction, RestoreContext context);

    /// <summary>
    /// Match created object by URN for following restore
    /// </summary>
    Task MatchAsync(historyRecord record);
}
