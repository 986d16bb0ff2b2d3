/*
 * Brings back a deleted directory or cloud object from its stored backup copy, either by
 * undeleting it or by re-creating it. UndeleteAsync reads the soft-deleted entity and asks the
 * hybrid service for a stored on-premises counterpart. If one is found, the on-prem object is
 * brought back first, a domain sync is started, and the code waits for the cloud object before
 * replaying its stored state. Otherwise the object is undeleted directly; ReCreateAsync makes the
 * same split but creates a new entity when no counterpart exists. Progress, warnings, failures,
 * cancellation and the rollback time all go through the RestoreContext passed to each call.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Exceptions;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Holds no state besides the injected collaborators, so each call works only on its arguments
    /// and the RestoreContext it is given.
    /// </summary>
    public class UndeleteService : IUndeleteService
    {
        readonly ILog logger;
        readonly IAwaiter awaiter;
        readonly IAzureSyncRunner azureSync;
        readonly IRequestService requestService;
        readonly IEntityCreator entityCreator;
        readonly IEntityAdapter entityAdapter;
        readonly IHybridService hybridService;
        readonly ILastStateWriter lastStateWriter;
        /// <summary>
        /// Each restore path calls PrepareRestoreAsync on this first to get a RestoreRequest, then
        /// RestoreAsync once the live entity exists, to write the remaining stored state onto it.
        /// </summary>
        readonly IRestorer lastStateRestorer;
        /// <summary>
        /// Used both to read a soft-deleted entity by its original path and to undelete it,
        /// optionally with a patch.
        /// </summary>
        readonly IRecycleBin recycleBin;
        readonly IAnnotationLookup annotationLookup;
        /// <summary>
        /// Compares the stored last state of an AD entity with its tomb-stone, so that only changed
        /// required properties go into the undelete patch.
        /// </summary>
        readonly IBackupGraphComparatorInternal comparator;
        readonly IQueryFactory queryFactory;
        /// <summary>
        /// Reads the live entity by path; the TryGetAsync results are checked for null, while
        /// GetAsync results are used directly.
        /// </summary>
        readonly ILiveEntityReader liveEntityReader;

        /// <summary>
        /// Only stores the dependencies; nothing is called at construction.
        /// </summary>
        public UndeleteService(ILog logger,
                               ILiveEntityReader liveEntityReader,
                               IHybridService hybridService,
                               IAzureSyncRunner azureSync,
                               IRequestService requestService,
                               IEntityAdapter entityAdapter,
                               IEntityCreator entityCreator,
                               IRecycleBin recycleBin,
                               ILastStateWriter lastStateWriter,
                               IRestorer lastStateRestorer,
                               IAnnotationLookup annotationLookup,
                               IBackupGraphComparatorInternal comparator,
                               IQueryFactory queryFactory,
                               IAwaiter awaiter)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.entityAdapter = entityAdapter;
            this.hybridService = hybridService;
            this.azureSync = azureSync;
            this.awaiter = awaiter;
            this.entityCreator = entityCreator;
            this.lastStateRestorer = lastStateRestorer;
            this.lastStateWriter = lastStateWriter;
            this.recycleBin = recycleBin;
            this.annotationLookup = annotationLookup;
            this.comparator = comparator;
            this.queryFactory = queryFactory;
            this.liveEntityReader = liveEntityReader;
        }

        /// <summary>
        /// The on-prem lookup uses the soft-deleted copy read from the recycle bin, not the stored
        /// object. A found counterpart sends the call down the synced path; otherwise the object is
        /// undeleted directly with onPremSource false.
        /// </summary>
        public async Task<ProtectedObject> UndeleteAsync(GraphObject storedObject, RestoreContext restoreContext)
        {
            logger.Info($"Attempting to undelete the object {storedObject}");

            await restoreContext.ReportMessageAsync(Messages.Jobs_Undeleting, storedObject.GetObjectName(), storedObject.GetObjectType());

            // The soft-deleted entity is located by the stored object's original path and adapted
            // with links removed before the hybrid lookup.
            GraphObject officeEntity = entityAdapter.AdaptEntity(await recycleBin.GetSoftDeletedAsync(storedObject.GetOriginalPath()), removeLinks: true);
            GraphObject onPremStoredObject = await TryGetStoredOnPremObjectAsync(officeEntity);
            if (onPremStoredObject != null)
            {
                return await UndeleteSyncedObjectAsync(storedObject, onPremStoredObject, restoreContext);
            }

            // No on-prem counterpart, or a lookup that failed, both end here.
            return await RestoreFromRecycleBinAsync(storedObject, restoreContext, false);
        }

        /// <summary>
        /// Same split as UndeleteAsync, except that the on-prem lookup uses the stored object
        /// itself and the fallback creates a new entity instead of undeleting.
        /// </summary>
        public async Task<ProtectedObject> ReCreateAsync(GraphObject storedObject, RestoreContext restoreContext)
        {
            logger.Info($"Recreating object {storedObject}");

            GraphObject onPremStoredObject = await TryGetStoredOnPremObjectAsync(storedObject);
            if (onPremStoredObject != null)
            {
                return await CreateSyncedObjectAsync(storedObject, onPremStoredObject, restoreContext);
            }

            return await CreateCommonObjectAsync(storedObject, restoreContext);
        }

        /// <summary>
        /// The officeEntity argument is only used for logging and for the name in
        /// OnPremNotFoundException; both callers pass the stored cloud object. The result is the
        /// live on-prem object, adapted with links removed, which RunDeltaSyncPolicyAsync then
        /// syncs.
        /// </summary>
        async Task<GraphObject> UndeleteOnPremObjectAsync(GraphObject officeEntity, GraphObject onPremLastState, RestoreContext restoreContext)
        {
            logger.Info($"Object " + officeEntity.GetOriginalPath() + " is synced. Undeleting an onprem object.");

            // A short entity holds no full state to undelete from, so the restore stops and the
            // caller gets OnPremNotFoundException with the cloud object's name.
            if (entityAdapter.IsShortEntity(onPremLastState))
            {
                logger.Warn($"Onprem soft link was found {onPremLastState}. No undelete.");
                throw new OnPremNotFoundException(officeEntity.GetObjectName());
            }

            logger.Info($"Onprem stored object was found " + onPremLastState.GetOriginalPath() + " Last state: " + onPremLastState.GetObjectPath());

            // If the on-prem object already exists live under its original path, it is reused and
            // no undelete runs.
            GraphObject undeleted = await liveEntityReader.TryGetAsync(onPremLastState.GetOriginalPath());
            if (undeleted is null)
            {
                await restoreContext.ReportMessageAsync(Messages.Jobs_UndeleteRelated, onPremLastState.GetObjectName(), onPremLastState.GetObjectType());

                try
                {
                    logger.Info($"Attempting to undelete object: {onPremLastState}");
                    await restoreContext.ReportMessageAsync(Messages.Jobs_Undeleting, onPremLastState.GetObjectName(), onPremLastState.GetObjectType());
                    // onPremSource is true here, so reports and replication for this object are
                    // marked as coming from the on-prem side.
                    undeleted = (await RestoreFromRecycleBinAsync(onPremLastState, restoreContext, true)).Live;
                }
                catch (StatusCodeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    logger.Warn($"Unable to undelete on-prem object. Office entity: {onPremLastState}.", ex);
                    throw new OnPremNotFoundException(officeEntity.GetObjectName());
                }
            }

            // Checked before returning, so a cancelled job stops before a domain sync is started.
            restoreContext.ActionContext.ThrowIfCancellationRequested();

            return entityAdapter.AdaptEntity(undeleted, removeLinks: true);
        }

        /// <summary>
        /// Any exception from the lookup is logged and swallowed, and null is returned. A failed
        /// lookup therefore sends the caller down the non-synced path instead of failing the
        /// restore; a null entity skips the lookup.
        /// </summary>
        async Task<GraphObject> TryGetStoredOnPremObjectAsync(GraphObject officeEntity)
        {
            try
            {
                return officeEntity is not null
                       ? await hybridService.FindStoredOnPremObjectAsync(officeEntity)
                       : null;
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to find on-prem object. Office entity: {officeEntity}.", ex);
            }

            return null;
        }

        /// <summary>
        /// Only starts a sync for the managed system the undeleted object belongs to. The wait for
        /// the resulting cloud object happens afterwards, through the awaiter in the two
        /// Restore*SyncedObjectAsync methods.
        /// </summary>
        async Task RunDeltaSyncPolicyAsync(GraphObject undeleted, RestoreContext restoreContext)
        {
            await restoreContext.ReportMessageAsync(Messages.Restore_SyncUndeletedObject, undeleted.GetObjectName());
            string managedSystemId = undeleted.GetManagedSystemId();
            await azureSync.StartDomainSyncAsync(new[] { managedSystemId });
        }

        /// <summary>
        /// Runs only for AD entities, after their undelete. Every exception is reported as an error
        /// on the restore and logged but not rethrown, so a failed replication never fails the
        /// undelete itself.
        /// </summary>
        async Task ReplicateObjectAsync(GraphObject undeleted, bool onPremSource, RestoreContext restoreContext)
        {
            var reportItem = new RestoreReportItem(undeleted, onPremSource);
            try
            {
                string managedSystemId = undeleted.GetManagedSystemId();
                List<GraphObject> domainControllers = await requestService.SearchAllAsync(GraphPath.Build(GraphPath.Domains,
                                                                                                           managedSystemId,
                                                                                                           "controllers"));
                // With zero or one controller in the domain there is nowhere to replicate to, so
                // nothing is reported.
                if (domainControllers.Count < 2)
                {
                    // there are no other domain controllers to replicate the undeleted objects to.
                    logger.Info($"Replication skipped for object {undeleted} DC count: {domainControllers.Count}");

                    return;
                }

                await restoreContext.ReportMessageAsync(Messages.Restore_ReplicatingUndeletedObject, reportItem.Name);

                // The action result is cast with as; anything that is not a sequence of
                // replicationResult gives null, and then no per-controller message is reported.
                IEnumerable<replicationResult> replicationResults = await requestService.ExecuteActionAsync(new[] { undeleted.GetOriginalPath(), "cyverex.graph.replicate" }, null) as IEnumerable<replicationResult>;
                if (replicationResults is not null)
                {
                    foreach (replicationResult replicationResult in replicationResults)
                    {
                        // Each controller gets its own message: success when error is null,
                        // otherwise a warning that carries the error text.
                        if (replicationResult.error is null)
                        {
                            await restoreContext.ReportMessageAsync(Messages.Restore_ReplicationDcSucceeded,
                                                                    reportItem.Name,
                                                                    replicationResult.controller);
                        }
                        else
                        {
                            await restoreContext.ReportWarningAsync(Messages.Restore_ReplicationDcFailed,
                                                                    reportItem.Name,
                                                                    replicationResult.controller,
                                                                    replicationResult.error.message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await restoreContext.ReportErrorAsync(reportItem, ex, Messages.Restore_ReplicationFailed, undeleted.GetObjectName(), ex.Message);
                logger.Warn($"Failed to replicate object {undeleted}", ex);
            }
        }

        /// <summary>
        /// Used for the cloud object itself (onPremSource false) and for the on-prem counterpart
        /// (true). The request carries the stored last state at the rollback time; the undeleted
        /// entity is then brought up to that state by RestoreAsync and read again from live.
        /// </summary>
        async Task<ProtectedObject> RestoreFromRecycleBinAsync(GraphObject storedObject, RestoreContext restoreContext, bool onPremSource)
        {
            RestoreRequest request = await lastStateRestorer.PrepareRestoreAsync(storedObject,
                                                                                 GetRollbackTime(storedObject, restoreContext),
                                                                                 restoreContext);

            // Directory objects go through the AD path, which adds a parent and required-property
            // patch and replication. All others are undeleted with no patch.
            GraphObject undeleted = request.LastState.IsDirectoryObject()
                                    ? await UndeleteAdEntityAsync(request, restoreContext, onPremSource)
                                    : await UndeleteEntityAsync(request, null, restoreContext, onPremSource);

            await lastStateRestorer.RestoreAsync(request, undeleted, restoreContext, true);

            // Re-read after RestoreAsync so that the returned live copy carries the properties
            // just written.
            undeleted = entityAdapter.AdaptEntity(await liveEntityReader.GetAsync(undeleted.GetOriginalPath()), removeLinks: true);

            return new ProtectedObject(undeleted, request.LastState, ObjectAccessResult.Undeleted);
        }

        /// <summary>
        /// Builds a patch for the undelete from two sources: the current DN of the last known
        /// parent, and the stored values of required properties that differ from the tomb-stone.
        /// </summary>
        async Task<GraphObject> UndeleteAdEntityAsync(RestoreRequest request, RestoreContext restoreContext, bool onPremSource)
        {
            // get tomb-stone of the recycled object to see what has been changed to where.
            GraphObject tombStone = await recycleBin.GetSoftDeletedAsync(request.LastState.GetOriginalPath());

            var undeletePatch = new GraphObject();
            // A missing parentGUID reads as Guid.Empty, which skips all parent handling and leaves
            // lastKnownParent out of the patch.
            var parentId = request.LastState.Get<Guid>("parentGUID", Guid.Empty);
            if (parentId != Guid.Empty)
            {
                // The parent is looked up by GUID in the same forest and partition as the object's
                // own original path.
                IRequestPath path = queryFactory.CreatePath(request.LastState.GetOriginalPath());

                // try to find the last parent
                GraphObject parent = await requestService.TryGetAsync(GraphPath.BuildAdEntity(path.GetForestId(),
                                                                                               path.GetPartitionId(),
                                                                                               "directoryObjects",
                                                                                               parentId.ToString()));

                var lastKnownParent = request.LastState.Get<string>("lastKnownParent", null);
                var parentDn = parent?.Get<string>("distinguishedName", null);

                // With the parent gone, only a warning is reported, naming the stored
                // lastKnownParent or, if that is null, the GUID text; the patch gets no
                // lastKnownParent.
                if (parent is null)
                {
                    await restoreContext.ReportWarningAsync(Messages.Backup_AdParentMissing, lastKnownParent ?? parentId.ToString());
                }
                else
                {
                    // update lastKnownParent with parent's DN
                    logger.Info($"Undeleting AD entity {request.LastState.GetObjectName()} to {parentDn} Last parent: {lastKnownParent}");
                    // The parent's current DN is preferred over the stored lastKnownParent, so the
                    // object returns under its parent even if that parent was renamed or moved;
                    // the stored value is used only when the DN is null.
                    undeletePatch.Set("lastKnownParent", parentDn ?? lastKnownParent);
                    await restoreContext.ReportMessageAsync(Messages.Backup_AdUndeleteToParent, request.LastState.GetObjectName(), parentDn ?? lastKnownParent);
                }
            }

            // compute changes between the last state and the tomb-stone
            IEnumerable<GraphChange> itemChanges = comparator.Compare(request.LastState,
                                                                      tombStone,
                                                                      false)
                                                             .CollectedChanges;
            // Example: if the type requires A and B, B is computed, and the changes name a and C,
            // only A is copied from the last state. The property match ignores case.
            if (itemChanges.Any())
            {
                // check to see if any required properties have changed since the last state
                foreach (var p in annotationLookup.GetRequiredProperties(request.LastState.GetObjectType())
                                                  .Where(m => !annotationLookup.IsComputed(request.LastState.GetObjectType(), m)
                                                              && !annotationLookup.IsSystem(request.LastState.GetObjectType(), m)
                                                              && itemChanges.Any(c => c.Property.Equals(m, StringComparison.OrdinalIgnoreCase)))
                                                  .ToArray())
                {
                    undeletePatch.Set(p, request.LastState.Get(p));
                }
            }

            // perform undelete
            GraphObject undeleted = await UndeleteEntityAsync(request, undeletePatch, restoreContext, onPremSource);

            // update lastState of the original stored object with undeleted AD rdn
            try
            {
                // The request is updated in memory before the stored object is patched, so
                // RestoreAsync sees the new DN even if the UpdateAsync below fails.
                request.LastState.Set("distinguishedName", undeleted.Get("distinguishedName"));
                request.LastState.Set("lastKnownParent", undeleted.Get("lastKnownParent"));

                GraphObject patch = new();
                patch.Set("distinguishedName", undeleted.Get("distinguishedName"));
                patch.Set("lastKnownParent", undeleted.Get("lastKnownParent"));

                await requestService.UpdateAsync(request.LastState.GetObjectPath(),
                                                 patch);
            }
            catch (Exception ex)
            {
                // The object is already undeleted at this point, so a failed write-back of the DNs
                // is only logged.
                logger.Warn($"Failed to update last state DNs. Entity: {request.LastState}", ex);
            }

            // replicate the undeleted object to the other domain controllers
            await ReplicateObjectAsync(undeleted, onPremSource, restoreContext);

            return undeleted;
        }

        /// <summary>
        /// update is null on the non-AD path and a possibly empty patch on the AD path. Succeeded
        /// properties are reported only when the patch holds at least one property.
        /// </summary>
        async Task<GraphObject> UndeleteEntityAsync(RestoreRequest request, GraphObject update, RestoreContext restoreContext, bool onPremSource)
        {
            // undelete the object
            GraphObject undeleted = await recycleBin.UndeleteAsync(request.LastState.GetOriginalPath(),
                                                                   update,
                                                                   restoreContext.ActionContext.CancellationToken);
            // ... wait for undeleted object to replicate (to AD only in normal cases)
            undeleted = entityAdapter.AdaptEntity(await liveEntityReader.TryGetAsync(undeleted.GetObjectPath()) ?? undeleted, removeLinks: true);

            var reportItem = new RestoreReportItem(undeleted, onPremSource);
            await restoreContext.ReportUndedeletedAsync(reportItem);
            if (update is not null && !update.IsEmpty())
            {
                await restoreContext.ReportSucceedPropsAsync(reportItem, update.GetPropertyNames());
            }

            return undeleted;
        }

        /// <summary>
        /// Creates a new entity from the stored last state, then replays the remaining state onto
        /// it.
        /// </summary>
        async Task<ProtectedObject> CreateCommonObjectAsync(GraphObject storedObject, RestoreContext restoreContext)
        {
            // Prepare restore request:
            RestoreRequest request = await lastStateRestorer.PrepareRestoreAsync(storedObject,
                                                                                 GetRollbackTime(storedObject, restoreContext),
                                                                                 restoreContext);

            // Create the entity:
            ProtectedObject protect = await entityCreator.CreateAsync(request.LastState, restoreContext);

            // The request takes the last state returned by the creator, so RestoreAsync works from
            // that instead of the prepared one.
            request.LastState = protect.LastState;

            // Restore the remaining items:
            await lastStateRestorer.RestoreAsync(request, protect.Live, restoreContext, true);

            GraphObject live = await liveEntityReader.TryGetAsync(protect.Live.GetOriginalPath(), true, false);
            // If the final read finds nothing, the live object returned by the creator is kept as
            // it is.
            if (live is not null)
            {
                protect.Live = entityAdapter.AdaptEntity(live, removeLinks: true);
            }

            return protect;
        }

        /// <summary>
        /// Order matters: the on-prem object is undeleted, a sync is started, and only then does
        /// the code wait for the cloud object under its stored path. Any exception, including
        /// SyncedObjectNotFoundException, is reported as a failure for the stored object and then
        /// rethrown.
        /// </summary>
        async Task<ProtectedObject> UndeleteSyncedObjectAsync(GraphObject storedObject, GraphObject onPremLastState, RestoreContext restoreContext)
        {
            try
            {
                GraphObject onPremUndeleted = await UndeleteOnPremObjectAsync(storedObject, onPremLastState, restoreContext);

                // Start domain-sync and wait for the object to turn into cloud object
                await RunDeltaSyncPolicyAsync(onPremUndeleted, restoreContext);

                // Update the on-prem distinguished name
                if (storedObject.IsNotNullValue("onPremisesDistinguishedName"))
                {
                    // Only replaced when the stored object already had a non-null value. This
                    // mutates the caller's stored object before RestoreSyncedObjectAsync receives
                    // it.
                    storedObject.Set("onPremisesDistinguishedName", onPremUndeleted.Get("distinguishedName"));
                }

                // Restore sync status and undelete the object
                ProtectedObject protectedObject = await RestoreSyncedObjectAsync(storedObject, restoreContext);

                if (protectedObject is null)
                {
                    // Late sync. Client may retry later
                    logger.Warn($"Unable to retrieve undeleted synced object {storedObject}");
                    // A null result means the cloud object did not show up within the sync
                    // timeout.
                    throw new SyncedObjectNotFoundException(storedObject.GetObjectName());
                }

                return protectedObject;
            }
            catch (Exception ex)
            {
                await restoreContext.ReportFailureAsync(new RestoreReportItem(storedObject), ex);
                throw;
            }
        }

        /// <summary>
        /// Same sequence as UndeleteSyncedObjectAsync, but the on-prem DN is not updated, and the
        /// cloud object is found by matching rather than by its stored path, so it comes back as a
        /// recreated object.
        /// </summary>
        async Task<ProtectedObject> CreateSyncedObjectAsync(GraphObject storedObject, GraphObject onPremLastState, RestoreContext restoreContext)
        {
            try
            {
                GraphObject onPremUndeleted = await UndeleteOnPremObjectAsync(storedObject, onPremLastState, restoreContext);

                // Start domain-sync and wait for the object to turn up as cloud object
                await RunDeltaSyncPolicyAsync(onPremUndeleted, restoreContext);

                // Restore the synced object
                ProtectedObject protectedObject = await RestoreMatchedSyncedObjectAsync(storedObject, restoreContext);
                if (protectedObject is null)
                {
                    // Late sync. Client may retry later
                    logger.Warn($"Unable to retrieve undeleted synced object {storedObject}");
                    throw new SyncedObjectNotFoundException(storedObject.GetObjectName());
                }

                return protectedObject;
            }
            catch (Exception ex)
            {
                await restoreContext.ReportFailureAsync(new RestoreReportItem(storedObject), ex);
                throw;
            }
        }

        /// <summary>
        /// Waits up to the sync timeout for the hybrid service to match a cloud object to the
        /// stored one, and returns null on timeout. A matched object is bound to the stored entity,
        /// so later backups point at its new id and path.
        /// </summary>
        async Task<ProtectedObject> RestoreMatchedSyncedObjectAsync(GraphObject storedObject, RestoreContext restoreContext)
        {
            restoreContext.ActionContext.ThrowIfCancellationRequested();
            RestoreRequest request = await lastStateRestorer.PrepareRestoreAsync(storedObject,
                                                                                 GetRollbackTime(storedObject, restoreContext),
                                                                                 restoreContext);

            // Wait for sync (to office 365) to process the object
            await restoreContext.ActionContext.Messages.ReportAsync(Messages.Restore_SyncObjectWait, storedObject.GetObjectName());

            // The awaiter calls the match function repeatedly until it yields an object, the
            // timeout passes, or the token is cancelled.
            GraphObject liveObject = await awaiter.WaitForObjectAsync(() => hybridService.MatchOfficeObjectAsync(storedObject),
                                                                      azureSync.SyncTimeout,
                                                                      token: restoreContext.ActionContext.CancellationToken);

            if (liveObject is null)
            {
                return null;
            }

            liveObject = entityAdapter.AdaptEntity(liveObject, removeLinks: true);

            // Created only when synchronized at this point and is undeleted through the following procedure.
            await restoreContext.ReportCreatedAsync(new RestoreReportItem(liveObject));
            await lastStateWriter.BindEntityAsync(storedObject, liveObject.GetOriginalId(), liveObject.GetOriginalPath(), restoreContext.ActionContext.CancellationToken);

            // The new id and path are copied into the request, so RestoreAsync targets the matched
            // object and not the deleted original.
            request.LastState.Set("originalId", liveObject.GetOriginalId());
            request.LastState.Set("originalObjectPath", liveObject.GetOriginalPath());

            // Restore the remaining items:
            await lastStateRestorer.RestoreAsync(request, liveObject, restoreContext, true);
            // Unlike the other paths, this final adaptation passes removeLinks: false.
            liveObject = entityAdapter.AdaptEntity(await liveEntityReader.TryGetAsync(liveObject.GetOriginalPath()) ??
                                                       liveObject,
                                                   removeLinks: false);

            return new ProtectedObject(liveObject, request.LastState, ObjectAccessResult.Recreated);
        }

        /// <summary>
        /// Waits up to the sync timeout for the object to appear again under the stored original
        /// path, and returns null on timeout. Unlike the matched path, the stored entity is not
        /// rebound; only the request's last state gets the live id and path.
        /// </summary>
        async Task<ProtectedObject> RestoreSyncedObjectAsync(GraphObject storedObject, RestoreContext restoreContext)
        {
            restoreContext.ActionContext.ThrowIfCancellationRequested();

            RestoreRequest request = await lastStateRestorer.PrepareRestoreAsync(storedObject,
                                                                                 GetRollbackTime(storedObject, restoreContext),
                                                                                 restoreContext);

            // Wait for sync (to office 365) to process the object
            await restoreContext.ActionContext.Messages.ReportAsync(Messages.Restore_SyncObjectWait, storedObject.GetObjectName());

            // Each attempt uses GetAsync on the stored original path; the awaiter decides when to
            // stop.
            GraphObject liveObject = await awaiter.WaitForObjectAsync(() => liveEntityReader.GetAsync(storedObject.GetOriginalPath()),
                                                                      azureSync.SyncTimeout,
                                                                      token: restoreContext.ActionContext.CancellationToken);

            if (liveObject is null)
            {
                return null;
            }

            liveObject = entityAdapter.AdaptEntity(liveObject, removeLinks: true);

            // Undeleted only when found at this point and will be undeleted through the following procedure.
            await restoreContext.ReportUndedeletedAsync(new RestoreReportItem(liveObject));

            request.LastState.Set("originalId", liveObject.GetOriginalId());
            request.LastState.Set("originalObjectPath", liveObject.GetOriginalPath());

            // Restore the remaining items:
            await lastStateRestorer.RestoreAsync(request, liveObject, restoreContext, true);
            liveObject = entityAdapter.AdaptEntity(await liveEntityReader.TryGetAsync(liveObject.GetOriginalPath()) ??
                                                       liveObject,
                                                   removeLinks: true);

            return new ProtectedObject(liveObject, request.LastState, ObjectAccessResult.Undeleted);
        }

        /// <summary>
        /// Every PrepareRestoreAsync call in this class takes its point in time from here, so all
        /// restore paths use the rollback time chosen by the context.
        /// </summary>
        DateTime GetRollbackTime(GraphObject storedEntity, RestoreContext restoreCtx)
            => restoreCtx.GetRollbackTime(storedEntity);
    }
}
