/*
 * Resolves history partitions by object type or table name, creates them on demand, and registers
 * or upgrades them.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IPartitionService
{
    /// <summary>
    /// Only the create path takes an originator; both type lookups take basedTypeAllowed.
    /// </summary>
    Task<partition> GetOrCreatePartitionAsync(string objectType, Guid originator, bool basedTypeAllowed);
    Task<partition> GetPartitionAsync(string objectType, bool basedTypeAllowed);
    Task<partition> GetPartitionByTableAsync(string tableName);
    Task UpgradeAsync(IDatabaseModeler modeler);
    Task<IEnumerable<partition>> QueryPartitionsAsync();

    Task RegisterPartitionsAsync();
}
