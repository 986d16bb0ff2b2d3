/*
 * Maps entities between an office side and an on-prem side by identifier, by live object or by
 * stored object.
 */
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IHybridService
{
    Task<string> TryGetOnPremIdAsync(GraphObject officeEntity);
    Task<GraphObject> FindLiveOnPremObjectAsync(GraphObject officeEntity);
    Task<GraphObject> TryFindLiveOnPremObjectAsync(GraphObject officeEntity);
    Task<GraphObject> FindStoredOnPremObjectAsync(GraphObject officeEntity);
    Task<GraphObject> MatchOfficeObjectAsync(GraphObject officeEntity);
    /// <summary>
    /// Bulk matching returns EntityPair results, scoped by system id and object type.
    /// </summary>
    Task<IEnumerable<EntityPair>> MatchStoredObjectsAsync(IEnumerable<GraphObject> liveOfficeEntities, string systemId, string objectType);
    /// <summary>
    /// The direction is reversed here: it starts from an on-prem entity and yields an office last
    /// state.
    /// </summary>
    Task<GraphObject> TryGetOfficeLastStateFromOnpremAsync(GraphObject adEntity);
}
