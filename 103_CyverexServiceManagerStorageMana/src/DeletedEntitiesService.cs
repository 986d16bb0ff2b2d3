using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management
{
    /// <summary>
    /// Provides management utilities dealing with entities which
    /// have been soft deleted.
    /// </summary>
    public class DeletedEntitiesService : IDeletedEntitiesService
    {

        /// <summary>
        /// The logging utilities to use.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Connectivity to service provider.
        /// </summary>
        private readonly IRequestService requestService;

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="logger">The logging utilities to use.</param>
        /// <param name="requestService">Connectivity to service provider.</param>
        public DeletedEntitiesService(ILog logger, IRequestService requestService)
        {
            this.logger = logger;
            this.requestService = requestService;
        }

        /// <inheritdoc/>
        public async Task<GraphObject> SaveDeletedItemsAsync(GraphObject deletedEntity)
        {
            // The type, id and path are read before cloning because the copy loses those root
            // fields below.
            var objectType = deletedEntity.GetObjectType();
            var objectId = deletedEntity.GetId();
            var objectPath = deletedEntity.GetObjectPath();

            // The copy is edited so the caller's entity keeps its root fields and is still usable
            // after the call.
            var toSave = deletedEntity.Clone();

            // remove original root owned fields
            toSave.Remove("objectPath");
            toSave.Remove("id");
            toSave.Remove("objectType");

            // add custom new fields
            toSave.Set("originalObjectPath", objectPath, false);
            toSave.Set("originalId", objectId, false);
            toSave.Set("nestedType", objectType, false);
            // The deletion time is stamped in UTC.
            toSave.Set("deletedDateTime", DateTime.UtcNow, false);

            logger.Info($"Creating soft deleted item: {deletedEntity}");

            try
            {
                return await requestService.CreateAsync(GraphPath.DeletedItems, toSave, ExecutionFlow.LocalOnly);
            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown so the caller does not go on to remove the
                // original as if it had been saved.
                logger.Warn($"Failed to create soft deleted item {deletedEntity}", ex);
                // do not continue
                throw;
            }
        }

        /// <inheritdoc/>
        public Task PurgeDeletedItemsAsync(string id)
        {
            logger.Info($"Purging soft deleted item: {id}");

            // Only the local copy is removed; the id is appended as the last segment of the
            // deleted items path.
            return requestService.DeleteAsync(GraphPath.Build(GraphPath.DeletedItems, id), ExecutionFlow.LocalOnly);
        }
    }
}
