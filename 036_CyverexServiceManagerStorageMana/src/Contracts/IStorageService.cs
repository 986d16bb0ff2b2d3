/*
 * Common contract for every storage kind: hooks before and after create, modify and read requests,
 * entity validation, deletion, and acquiring or releasing storage access. AcquireAsync and
 * GetCredentialsAsync take an initiator id and type plus a read-only flag. ReleaseAsync takes a
 * location id, not a storage id.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    using System.Threading.Tasks;

    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

    public interface IStorageService
    {
        Task PostCreateAsync(CreateRequest request);

        Task PreCreateAsync(CreateRequest request);

        Task PreModifyAsync(UpdateEntityRequest update);

        Task PostModifyAsync(UpdateEntityRequest update);

        Task PreReadAsync(ReadRequest request);

        Task PostReadAsync(GetObjectRequest request);

        Task ValidateAsync(GraphObject enity);

        Task DeleteAsync(string storageId, bool removeRefs, bool deleteBackups);

        Task<storageLocation> AcquireAsync(string storageId, string inititatorId, string inititatorType, bool readOnly);

        Task<storageCredentials> GetCredentialsAsync(string storageId, string inititatorId, string inititatorType, bool readOnly);

        Task ReleaseAsync(string locationId);

        Task DeleteBackupAsync(backupSet backup);

        Task CreateBackupAsync(backupSet backup);
    }
}
