using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Microsoft.OData.Edm;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management
{
    /// <summary>
    /// Finds the handler of a managed storage: local file storages go to the local storage
    /// service, network storages (and the cloud storages derived from them) to the network storage
    /// service; other storage types have no handler.
    /// </summary>
    public class StorageServiceFactory : IStorageServiceFactory
    {
        private readonly ILocalStorageService localStorageService;
        private readonly INetworkStorageService networkStorageService;
        private readonly IRequestService requestService;
        private readonly IQueryFactory queryFactory;
        private readonly ISchema schema;

        public StorageServiceFactory(ILocalStorageService localStorageService, INetworkStorageService networkStorageService,
            IRequestService requestService, IQueryFactory queryFactory, ISchema schema)
        {
            this.localStorageService = localStorageService;
            this.networkStorageService = networkStorageService;
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.schema = schema;
        }

        public Task<IEnumerable<IStorageService>> GetAsync()
        {
            return Task.FromResult<IEnumerable<IStorageService>>(new IStorageService[] { this.localStorageService, this.networkStorageService });
        }

        public IStorageService GetByType(IEdmEntityType type)
        {
            if (type == null)
            {
                return null;
            }

            if (type.IsEqualOrDerivedFrom("cyverex.graph.localFileStorage"))
            {
                return this.localStorageService;
            }

            if (type.IsEqualOrDerivedFrom("cyverex.graph.networkStorage"))
            {
                return this.networkStorageService;
            }

            return null;
        }

        public async Task<IStorageService> GetByIdAsync(string storageId)
        {
            if (string.IsNullOrEmpty(storageId))
            {
                return null;
            }

            var storage = await this.requestService.TryGetAsync<GraphObject>(GraphPath.Build(GraphPath.Storages, storageId), flow: ExecutionFlow.System);
            var objectType = storage?.GetObjectType();

            return objectType == null ? null : this.GetByType(this.schema.GetEntityType(objectType));
        }

        public Task<IStorageService> GetByPathAsync(string storagePath)
        {
            var path = this.queryFactory.TryCreatePath(storagePath);

            // A path that names one storage is resolved by the stored object's type; a path to a
            // typed collection by the type it names.
            if (path?.IsInstance == true && !string.IsNullOrEmpty(path.LastKey))
            {
                return this.GetByIdAsync(path.LastKey);
            }

            return Task.FromResult(this.GetByType(path?.EntityType));
        }
    }
}
