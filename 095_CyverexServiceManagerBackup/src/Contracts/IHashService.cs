using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Hashing decides whether an entity needs storing. The result of GetHash feeds KeepEntity.
/// </summary>
public interface IHashService
{
    /// <summary>
    /// Calculates entity's hash and verifies whether the entity requires storing. 
    /// </summary>
    HashCheckResult GetHash(GraphObject entity, int indexHash);

    /// <summary>
    /// Decides whether the entity should be stored. 
    /// </summary>
    bool KeepEntity(GraphObject entity, HashCheckResult checkResult);

    /// <summary>
    /// Decides whether the entity should be removed. 
    /// </summary>
    bool RemoveEntity(GraphObject entity);

    /// <summary>
    /// Checks whether an entity is tracked by the hash service.
    /// </summary>
    bool IsTracked(GraphObject entity);

    /// <summary>
    /// Hash of an arbitrary value. It is nullable, so some values produce no hash.
    /// </summary>
    int? GetHash(object value);
}
