/*
 * Resolves IStorageService instances: all of them, or one chosen by OData entity type, by storage
 * id or by storage path.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Microsoft.OData.Edm;

    public interface IStorageServiceFactory
    {
        Task<IEnumerable<IStorageService>> GetAsync();

        IStorageService GetByType(IEdmEntityType type);

        Task<IStorageService> GetByIdAsync(string storageId);

        Task<IStorageService> GetByPathAsync(string storagePath);
    }
}
