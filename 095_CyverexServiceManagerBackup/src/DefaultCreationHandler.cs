using System.Threading.Tasks;

using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;

using log4net;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Class handling the process of creating a new object.
    /// </summary>
    public class DefaultCreationHandler : ICreationHandler
    {
        /// <summary>
        /// The logger to use.
        /// </summary>
        protected readonly ILog logger;

        /// <summary>
        /// The EntityAdapter service.
        /// </summary>
        protected readonly IEntityAdapter entityAdapter;

        /// <summary>
        /// The last state writer service in use.
        /// </summary>
        protected readonly ILastStateWriter lastStateWriter;

        /// <summary>
        /// The last state reader service in use.
        /// </summary>
        protected readonly ILastStateReader lastStateReader;

        /// <summary>
        /// The RequestService in use.
        /// </summary>
        protected readonly IRequestService requestService;

        /// <summary>
        /// The restore tracker.
        /// </summary>
        protected readonly IRestoreTracker restoreTracker;

        /// <summary>
        /// Live entity reader.
        /// </summary>
        protected readonly ILiveEntityReader liveEntityReader;


        /// <summary>
        /// Creates an instance of the DefaultCreationHandler.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="entityAdapter">The EntityAdapter service.</param>
        /// <param name="requestService">The request service in use.</param>
        /// <param name="lastStateWriter">The last state writer service in use.</param>
        /// <param name="lastStateReader">The last state reader service in use.</param>
        public DefaultCreationHandler(ILiveEntityReader liveEntityReader, IEntityAdapter entityAdapter, IRequestService requestService, ILastStateWriter lastStateWriter, ILastStateReader lastStateReader, IRestoreTracker restoreTracker, ILog logger)
        {
            this.logger = logger;
            this.entityAdapter = entityAdapter;
            this.requestService = requestService;
            this.lastStateWriter = lastStateWriter;
            this.lastStateReader = lastStateReader;
            this.restoreTracker = restoreTracker;
            this.liveEntityReader = liveEntityReader;
        }

        /// <inheritdoc/>
        public virtual Task<ProtectedObject> CreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            return LockedCreateAsync(target, entityUpdate.PlatformPatch, context);
        }

        /// <summary>
        /// Restores or binds an object in platform.
        /// </summary>
        /// <param name="target">The object to restore.</param>
        /// <param name="context">The jobs context.</param>
        /// <returns>
        /// A protected object containing the last state and the live object., if
        /// succeeded; otherwise <c>null</c>.
        /// </returns>
        protected async Task<ProtectedObject> LockedCreateAsync(CreationTarget target, GraphObject patch, RestoreContext context)
        {
            // The lock is keyed by managed system and object type, so creations of the same type
            // in one system run one at a time. This keeps the existence check and the create from
            // racing each other.
            using (await this.lastStateWriter.LockAsync(target.LastState.GetManagedSystemId(), target.LastState.GetObjectType(), context.ActionContext.CancellationToken))
            {
                return await CreateAsync(target, patch, context);
            }
        }

        /// <summary>
        /// Restores or binds an object in platform.
        /// </summary>
        /// <param name="target">The object to restore.</param>
        /// <param name="context">The jobs context.</param>
        /// <returns>
        /// A protected object containing the last state and the live object., if
        /// succeeded; otherwise <c>null</c>.
        /// </returns>
        protected async Task<ProtectedObject> CreateAsync(CreationTarget target, GraphObject patch, RestoreContext context)
        {
            

            // The stored state is read again instead of using target.LastState, so the original
            // path and binding come from the current stored record.
            var storedObject = await this.lastStateReader.ReadAsync(target.LastState.GetObjectType(), target.LastState.GetId());
            // Before creating, the handler checks for a live object at the original path, which
            // makes a repeated restore bind to what exists rather than create a duplicate.
            var created = await liveEntityReader.TryGetAsync(storedObject.GetOriginalPath()); 

            if (created == null)
            {
                try
                {
                    created = await this.restoreTracker.CreateAsync(target.Path, patch, context);
                    logger.Info($"Created object {created}.");
                    // Binding happens only after a fresh create. An object found already present
                    // is returned as it is, with its stored state left unchanged.
                    storedObject = await this.BindAsync(storedObject, created);
                }
                catch (ConflictException ex) // object re-created after our earlier check
                {
                    // If another actor creates the object between the check and the create, a
                    // conflict is thrown. It is treated as success, and the object is read again.
                    // That read can return null.
                    logger.Info($"Failed to create an object {created} since it's already created: {ex.Message}");

                    // Try to read it once again
                    created = await liveEntityReader.TryGetAsync(storedObject.GetOriginalPath());
                }
            }
            else
            {
                logger.Info($"Object {created} is already created.");
            }

            // If the object could not be read or adapted, the stored state takes the place of the
            // live object, so the returned live part is never null.
            created = entityAdapter.AdaptEntity(created, true) ?? storedObject;

            return new ProtectedObject(created, storedObject, ObjectAccessResult.Recreated);
        }

        /// <summary>
        /// Binds two objects.
        /// </summary>
        /// <param name="stored">The stored object to bind.</param>
        /// <param name="created">The created object to bind to.</param>
        /// <returns>The stored object.</returns>
        protected async Task<GraphObject> BindAsync(GraphObject stored, GraphObject created)
        {
            // If the created object has no id or path yet, the original id and path are used
            // instead.
            return await this.lastStateWriter.BindEntityNoLockAsync(stored, created.GetId() ?? created.GetOriginalId(), created.GetObjectPath() ?? created.GetOriginalPath());
        }
    }
}
