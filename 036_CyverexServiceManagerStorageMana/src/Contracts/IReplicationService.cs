/*
 * Declares one cancellable operation that replicates a backup set to a storage and returns the
 * resulting backupSet.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    using System.Threading;
    using System.Threading.Tasks;

    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

    public interface IReplicationService
    {
        Task<backupSet> ReplicateBackupAsync(string backupSetId, string storageId, CancellationToken token);
    }
}
