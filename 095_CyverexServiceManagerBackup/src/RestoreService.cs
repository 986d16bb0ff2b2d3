/*
 * Runs a restore job action. For each requested item path it builds its own RestoreContext, using
 * options taken from the parameters or, where a parameter is null, from the configured defaults.
 * It then sends the item to one of three handlers: history record, last-state path or live object.
 * Each handler either rolls the object back to a point in time or restores its last state through
 * IRestorer. A failure is recorded on that item's context and does not stop the other items. When
 * all items are done it can queue the restored objects for backup and start an Azure sync for the
 * affected domains, then merges the counters, errors and statuses of every context into one action
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Every field is read-only and injected, so state for one run lives only in the RestoreContext
    /// objects created inside RestoreItemsAsync.
    /// </summary>
    public class RestoreService : IRestoreService
    {
        private readonly log4net.ILog logger;
        private readonly IQueryFactory queryFactory;
        private readonly IRequestService requestService;
        private readonly IManagementSystems managementSystems;
        private readonly IAzureSyncRunner azureSync;
        private readonly ILiveObjectAccessor liveAcessor;
        private readonly IDeletionService deletionService;
        private readonly IRestorer lastStateRestorer;
        /// <summary>
        /// Supplies the value for each restore option that the caller leaves null in
        /// RestoreActionParameters.
        /// </summary>
        private readonly RestoreSettings defaultSettings;
        private readonly IHybridService hybridService;
        private readonly INamedLocker locker;
        private readonly IPriorityBackup priorityBackup;

        public RestoreService(
            IQueryFactory queryFactory,
            IRequestService requestService,
            IManagementSystems managementSystems,
            ILiveObjectAccessor liveObjectAcessor,
            IDeletionService deletionService,
            IRestorer lastStateRestorer,
            IAzureSyncRunner azureSync,
            IHybridService hybridService,
            INamedLocker locker,
            IPriorityBackup priorityBackup,
            IOptions<RestoreSettings> settings,
            log4net.ILog logger)
        {
            this.logger = logger;
            this.locker = locker;
            this.azureSync = azureSync;
            this.queryFactory = queryFactory;
            this.requestService = requestService;
            this.liveAcessor = liveObjectAcessor;
            this.deletionService = deletionService;
            this.lastStateRestorer = lastStateRestorer;
            this.managementSystems = managementSystems;
            this.hybridService = hybridService;
            this.priorityBackup = priorityBackup;
            // If the options wrapper or its Value is null, a new RestoreSettings is used, so
            // reading a default never dereferences null.
            this.defaultSettings = settings?.Value ?? new RestoreSettings();
        }

        public async Task<commonActionResult> RestoreItemsAsync(
            IJobActionContext actionContext,
            RestoreActionParameters parameters)
        {
            try
            {
                logger.Info($"Starting the restore action. Job: {actionContext.JobContext.JobInstanceId} Action: {actionContext.ActionId}");

                // Each parameter is nullable, and null falls back to the default setting; for
                // example, a null UndeleteLinkDepth with a configured default of 2 gives 2.
                // runAzureSync has no configured default and becomes false when not given.
                var options = new restoreOptions()
                {
                    createHardDeletedObjects = parameters.CreateHardDeletedObjects ?? defaultSettings.CreateHardDeletedObjects,
                    restoreParentContainers = parameters.RestoreParentContainers ?? defaultSettings.RestoreParentContainers,
                    restoreDeletedChildren = parameters.RestoreDeletedChildren ?? defaultSettings.RestoreDeletedChildren,
                    restoreDeletedChildrenLastHours = parameters.RestoreDeletedChildrenLastHours ?? defaultSettings.RestoreDeletedChildrenLastHours,
                    undeleteLinkedObjects = parameters.UndeleteLinkedObjects ?? defaultSettings.UndeleteLinkedObjects,
                    undeleteLinkDepth = parameters.UndeleteLinkDepth ?? defaultSettings.UndeleteLinkDepth,
                    runAzureSync = parameters.RunAzureSync ?? false,
                    backupRestoredItems = parameters.BackupRestoredItems ?? defaultSettings.BackupRestoredItems,
                };

                logger.Warn($"Restore settings. Recreate: {options.createHardDeletedObjects} Undelete linked: {options.undeleteLinkedObjects} Depth: {options.undeleteLinkDepth} Parents: {options.restoreParentContainers}");

                // One context is kept per item so that counters, errors and statuses can be merged
                // at the end and after each item.
                var restoreContexts = new List<RestoreContext>();

                foreach (var item in parameters.Items)
                {
                    // The context is created and added before the try block, so an item that
                    // throws still counts towards the stats and the final status.
                    var restoreCtx = new RestoreContext(actionContext, options, parameters.RollbackTime);
                    restoreContexts.Add(restoreCtx);
                    try
                    {
                        IRequestPath itemPath = this.queryFactory.CreatePath(item);

                        // The exception thrown here is caught by the per-item catch below, so only
                        // this item fails and the loop moves on.
                        if (itemPath.IsMultiTarget)
                        {
                            logger.Warn($"Incorrect restore item path: {item}");
                            throw new NotImplementedException($"Incorrect restore item path: {item}");
                        }

                        // The order of the checks matters: a history-record entity type wins
                        // first, then a path whose first literal matches "history", and anything
                        // else is treated as a live object.
                        if (itemPath.EntityType.FullTypeName().Is("cyverex.graph.historyRecord"))
                        {
                            await this.RestoreRecordAsync(
                                itemPath,
                                restoreCtx);
                        }
                        else
                        {
                            if ("history".Is(itemPath.FirstLiteral))
                            {
                                await this.RestoreLastStateAsync(
                                    itemPath,
                                    restoreCtx);
                            }
                            else
                            {
                                await this.RestoreLiveItemAsync(
                                    itemPath,
                                    restoreCtx);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is stored on this item's context, which affects its status
                        // and error list, and is also reported as a job message. The exception is
                        // not rethrown, so the remaining items are still processed.
                        await restoreCtx.ReportGeneralFailureAsync(ex);

                        await actionContext.Messages.ReportErrorAsync(Messages.Job_RestoreFailed, ex.Message);

                        logger.Error("Failed to restore.", ex);
                    }

                    // Sends running totals after each item by merging the counters of every
                    // context created so far, including failed ones.
                    await actionContext.ReportStatsAsync(restoreContexts.MergeCounters());
                }

                // Backup and Azure sync run only after every item has been handled, and they look
                // at all contexts. Their own per-item errors are logged or reported as warnings
                // and do not change any restore status.
                if (options.backupRestoredItems)
                {
                    await this.BackupRestoredItemsAsync(actionContext, restoreContexts);
                }

                if (options.runAzureSync)
                {
                    await this.RunAzureSyncAsync(actionContext, restoreContexts);
                }

                // Errors from all contexts are de-duplicated by message text, so two items that
                // fail with the same message produce one entry in the result.
                commonActionResult rc = new commonActionResult()
                {
                    id = actionContext.ActionId,
                    name = actionContext.Name,
                    stats = restoreContexts.MergeCounters(),
                    errors = restoreContexts.SelectMany(item => item.AllErrors).DistinctBy(item => item.Message).Select(item => new executionError()
                    {
                        message = item.Message,
                        code = item.Code,
                    }).ToArray(),
                };

                var actionResult = rc;

                // The outcome is success only when every item succeeded, failure only when every
                // item failed, and a warning for any other mix. With no items at all the
                // first test passes on an empty set and the result is success.
                var restoredStatuses = restoreContexts.Select(item => item.Status).Distinct();

                if (restoredStatuses.All(item => item == restoreStatus.restored))
                {
                    actionResult.executionResult = executionResult.success;
                }
                else if (restoredStatuses.All(item => item == restoreStatus.failed))
                {
                    actionResult.executionResult = executionResult.failure;
                }
                else if (restoredStatuses.All(item => item == restoreStatus.nothingRestored))
                {
                    // When every item reports that nothing was restored, an informational message
                    // is added as well. The result is still a warning, the same as for a mix of
                    // statuses.
                    await actionContext.Messages.ReportAsync(Messages.Job_RestoreNoChanges, severity.informational);

                    actionResult.executionResult = executionResult.warning;
                }
                else
                {
                    actionResult.executionResult = executionResult.warning;
                }


                return actionResult;
            }
            catch (Exception ex)
            {
                // Only failures outside the per-item handling reach this point, such as reporting
                // stats or starting the sync. They are logged and rethrown unchanged.
                logger.Error("Failed to perform restore.", ex);

                throw;
            }
        }

        /// <summary>
        /// Finds the live object by its type and by the path's last key, treated as the original
        /// id. If the context carries a point in time it rolls the object back to it; otherwise it
        /// restores the object's last state.
        /// </summary>
        private async Task RestoreLiveItemAsync(IRequestPath liveItemPath, RestoreContext restoreCtx)
        {
            this.logger.Info($"Processing {liveItemPath.EntityType.FullTypeName()} item. Path: {liveItemPath.ToString(true)}");

            var liveObject = await this.liveAcessor.AccessByOriginalIdAsync(liveItemPath.EntityType.FullTypeName(), liveItemPath.LastKey, restoreCtx, LiveAccessFlags.Default);

            // Cancellation is checked after the lookup and before any change is made to the
            // object.
            restoreCtx.ActionContext.ThrowIfCancellationRequested();

            if (restoreCtx.PointInTime.HasValue)
            {
                await this.FullRollBackAsync(liveObject, restoreCtx);

                return;
            }

            await this.lastStateRestorer.RestoreAsync(liveObject, restoreCtx);

            return;
        }

        /// <summary>
        /// Reads the object at the full last-state path string. If a point in time is set it rolls
        /// the object back; otherwise it restores only an object whose access result is Alive.
        /// </summary>
        public async Task RestoreLastStateAsync(IRequestPath lastStatePath, RestoreContext restoreCtx)
        {
            restoreCtx.ActionContext.ThrowIfCancellationRequested();

            this.logger.Info($"Processing {lastStatePath.EntityType.FullTypeName()} item. Path: {lastStatePath.ToString(true)}");

            await restoreCtx.ActionContext.Messages.ReportAsync(Messages.Jobs_Restoring, lastStatePath);

            var lastStateObject = await this.liveAcessor.AccessAsync(lastStatePath.ToString(true), restoreCtx, LiveAccessFlags.Default);

            restoreCtx.ActionContext.ThrowIfCancellationRequested();

            if (restoreCtx.PointInTime.HasValue)
            {
                await this.FullRollBackAsync(lastStateObject, restoreCtx);

                return;
            }

            // Any other access result leaves the method without restoring anything and without
            // reporting a warning or an error.
            if (lastStateObject.AccessResult == ObjectAccessResult.Alive)
            {
                await this.lastStateRestorer.RestoreAsync(lastStateObject, restoreCtx);

                return;
            }

            return;
        }

        /// <summary>
        /// Walks the records lazily and depth-first. It yields each record whose removed parentGUID
        /// value matches the parent's original id, ignoring case, and follows each one straight
        /// away with its own descendants. With A as the parent of B and B the parent of C, the walk
        /// from A yields B and then C. foundObjectIds is shared across the recursion so that no id
        /// is yielded twice.
        /// </summary>
        private IEnumerable<historyRecord> GetAllChildren(IEnumerable<historyRecord> allRecords, historyRecord parent, HashSet<string> foundObjectIds)
        {
            if (parent == null)
                yield break;

            var parentGuid = parent!.GetOriginalId();

            // The parent's id is added before filtering, so the parent itself is never yielded as
            // its own child.
            foundObjectIds.Add(parentGuid);

            // This Where is deferred, so the Contains test runs during enumeration. Ids added by
            // deeper calls therefore also drop those records from this loop, and the recursive
            // call receives this already filtered sequence.
            var records = allRecords.Where(a => !foundObjectIds.Contains(a.GetOriginalId()));

            foreach (var record in records)
            {
                // Records without the removed parentGUID property, or with a null value for it,
                // cannot be linked to a parent and are skipped.
                if (record.Properties.TryGetValue(HistoryRecordProps.MakeRemoved("parentGUID"), out var parentValue) && parentValue != null)
                {
                    if (parentValue.ToString()?.Equals(parentGuid, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        yield return record;

                        var id = record.GetOriginalId();

                        foreach (var child in this.GetAllChildren(records, record, foundObjectIds))
                        {
                            yield return child;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Group policy containers and organizational units always bring their deleted children
        /// with them, whatever the restoreDeletedChildren option says.
        /// </summary>
        private bool IsRestoredWithChildren(historyRecord record)
        {
            return record.nestedType == "microsoft.ad.groupPolicyContainer" ||
                record.nestedType == "microsoft.ad.organizationalUnit";
        }

        private async Task RestoreRecordAsync(IRequestPath recordPath, RestoreContext restoreCtx)
        {
            this.logger.Info($"Processing history record {recordPath.ToString(true)}");

            var record = await this.requestService.GetAsync<historyRecord>(recordPath.ToString(true));

            // The primary record is stored on the context before any restoring starts.
            restoreCtx.PrimaryRecord = record;

            historyRecord[]? childrenToRestore = null;

            if (restoreCtx.Options.restoreDeletedChildren || this.IsRestoredWithChildren(record))
            {
                var checkpoint = record.GetCheckpointId();
                var snapshotLineStart = record.GetSnapshotDateTime();
                // The window reaches back in time from the snapshot. A snapshot at 12:00 with 24
                // hours gives an end of 12:00 the day before, and the filter keeps undeleted
                // records between those two times, both ends included.
                var snapshotLineEnd = snapshotLineStart - TimeSpan.FromHours(restoreCtx.Options.restoreDeletedChildrenLastHours);

                //Query nested items
                var filter = $"changeType eq '{objectChangeType.undeleted}' and " +
                             $"snapshotDateTime le {snapshotLineStart.ToString("O")} and " +
                             $"snapshotDateTime ge {snapshotLineEnd.ToString("O")} ";

                // Loads every matching change record, ordered by persistentId ascending, as the
                // pool from which children are picked.
                var allRecords = await this.requestService.SearchAllAsync<historyRecord>(
                                GraphPath.ChangeRecords,
                                null,
                                new QueryOption[] { new FilterOption(filter), new OrderOption("persistentId", false) });


                // A new case-insensitive set is used for each primary record. ToArray runs the
                // lazy walk to completion before the primary record is restored.
                childrenToRestore = this.GetAllChildren(allRecords, record, new HashSet<string>(StringComparer.OrdinalIgnoreCase)).ToArray();
            }

            // The primary record is restored first and its children follow in walk order, so each
            // parent is handled before its descendants.
            await this.RestoreHistoryRecordAsync(record, restoreCtx);

            if (childrenToRestore != null)
            {
                foreach (var childRecord in childrenToRestore)
                {
                    await this.RestoreHistoryRecordAsync(childRecord, restoreCtx);
                }
            }
        }

        private async Task RestoreHistoryRecordAsync(historyRecord record, RestoreContext restoreCtx)
        {
            var lastStateId = record.GetLastStateId();

            // The lock is named after the record's original path, so concurrent restores of the
            // same object are serialized. The finally block releases it on every exit path, and a
            // null lock is tolerated.
            var restoreLock = await this.locker.LockAsync($"restore_{record.GetOriginalPath()}");

            try
            {
                var changeType = record.GetChangeType();

                this.logger.Info($"Record: {record}. ChangeType: {changeType} Props: {record.GetJoinedModifiedProps()} Last state Id: {lastStateId} Snapshot Time: {record.GetSnapshotDateTime()} Rollback time: {restoreCtx.PointInTime}");

                var isFullRollBack = restoreCtx.PointInTime.HasValue;

                // Without a rollback time, the record's snapshot time becomes the context's
                // PointInTime. Because the context is shared, the children restored after this
                // record see a value already set and take the full rollback path to that time.
                if (!isFullRollBack)
                {
                    restoreCtx.PointInTime = record.GetSnapshotDateTime();
                }

                // For retired or disappeared records the object is deleted by its last-state id,
                // and no live lookup is made.
                if (changeType == objectChangeType.reTired ||
                    changeType == objectChangeType.disappeared)
                {
                    await this.DeleteAsync(record, restoreCtx);

                    return;
                }

                var liveObject = await liveAcessor.AccessAsync(record.GetNestedType(), lastStateId, restoreCtx, LiveAccessFlags.Default);

                //This can happen for undelete events
                if (changeType == objectChangeType.undeleted && !isFullRollBack)
                {
                    // For an undelete without a rollback time, nothing is restored. The only
                    // effect is a warning when the object is already alive.
                    if (liveObject != null)
                    {
                        if (liveObject.AccessResult == ObjectAccessResult.Alive)
                        {
                            await restoreCtx.ReportWarningAsync(Messages.Restore_UndeleteObjectAlreadyExists, liveObject.Live.GetObjectName(), liveObject.Live.GetObjectType());
                        }
                    }

                    return;
                }

                // The rollback uses the caller's rollback time, or the time set above for a child
                // that follows a primary record in the same context.
                if (isFullRollBack)
                {
                    await this.FullRollBackAsync(liveObject, restoreCtx);

                    return;
                }

                // In every other case the restorer receives both the live object and the record,
                // so it can restore the changes that the record describes.
                await this.lastStateRestorer.RestoreRecordAsync(liveObject, record, restoreCtx);
            }
            finally
            {
                restoreLock?.Dispose();
            }
        }

        private async Task BackupRestoredItemsAsync(IJobActionContext actionContext, IEnumerable<RestoreContext> restoreContexts)
        {
            // Deleted items are excluded, and duplicates across contexts collapse by path, so each
            // object is queued only once.
            var restoredItems = restoreContexts.SelectMany(item => item.RestoredItems.Where(objCtx => !objCtx.IsDeleted)).DistinctBy(obj => obj.Item.Path).ToArray();

            // The action's start time is used, or its creation time when it has not started.
            var restoredStartedTime = actionContext.ActionRecord.startedDateTime ?? actionContext.ActionRecord.createdDateTime;

            foreach (var itemContext in restoredItems)
            {
                try
                {
                    actionContext.ThrowIfCancellationRequested();

                    logger.Info($"Backing up {itemContext.Item.Name} ({itemContext.Item.Type})");

                    // The undelete flag is set when this item was undeleted or when any item in
                    // the first context holding it was undeleted, so an undeleted child marks its
                    // whole group. A failure here falls into the catch and becomes a warning.
                    var backupUndelete = itemContext.IsUndeleted || restoreContexts.FirstOrDefault(rc => rc.RestoredItems.Contains(itemContext))!.RestoredItems.Any(a => a.IsUndeleted);

                    await priorityBackup.EnqueueAsync(actionContext, itemContext.Item.Path, backupUndelete, restoredStartedTime);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to backup {itemContext.Item.Name} ({itemContext.Item.Type})", ex);

                    await actionContext.Messages.ReportWarningAsync(Messages.Restore_FailedToBackup, itemContext.Item.Name, itemContext.Item.Type, ex.Message);
                }
            }
        }

        /// <summary>
        /// Collects the managed system ids that need a sync. Items flagged IsOnPremSource map
        /// through managementSystems. Other items on Active Directory paths are fetched live and
        /// count only when the hybrid lookup finds an on-premises last state for them. The HashSet
        /// collapses duplicate ids, a failure on one item is logged and skipped, and the sync
        /// starts once for all ids, or not at all if there are none.
        /// </summary>
        private async Task RunAzureSyncAsync(IJobActionContext actionContext, IEnumerable<RestoreContext> restoreContexts)
        {
            var domainIds = new HashSet<string>();

            // Items without a path are skipped before any lookup is made.
            foreach (var restoredItem in restoreContexts.SelectMany(item => item.RestoredItems.Where(objCtx => objCtx.Item.Path != null)).Select(obj => obj.Item))
            {
                try
                {
                    if (restoredItem.IsOnPremSource)
                    {
                        var managementSystemId = await this.managementSystems.GetSystemIdAsync(restoredItem.Path);

                        if (managementSystemId == null)
                            continue;

                        domainIds.Add(managementSystemId);
                    }
                    else
                    {
                        var requestPath = this.queryFactory.CreatePath(restoredItem.Path);

                        if (requestPath.IsActiveDirectory())
                        {
                            var retrieveOptions = new Dictionary<string, StringValues>()
                            {
                                { "showDeletedObjects", bool.TrueString },
                            };

                            // The live-only fetch with showDeletedObjects can return objects that
                            // are deleted again. A null result means the item is skipped.
                            var entity = await this.requestService.TryGetAsync(restoredItem.Path, flow: ExecutionFlow.LiveOnly, customOptions: retrieveOptions);

                            if (entity == null)
                                continue;

                            if (await this.hybridService.TryGetOfficeLastStateFromOnpremAsync(entity) != null)
                            {
                                domainIds.Add(entity.GetManagedSystemId());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Warn($"Failed to determine if {restoredItem.Path} is hybrid", ex);
                }
            }

            if (!domainIds.Any())
                return;

            await this.azureSync.StartDomainSyncAsync(domainIds, actionContext.Messages);
        }

        private async Task FullRollBackAsync(ProtectedObject protectedObject, RestoreContext restoreCtx)
        {
            // Callers reach this method only when PointInTime has a value or has just been set,
            // which the null-forgiving Value relies on.
            await this.lastStateRestorer.RestoreAsync(protectedObject, restoreCtx.PointInTime!.Value, restoreCtx);
        }

        private async Task DeleteAsync(GraphObject record, RestoreContext restoreCtx)
        {
            // The object to delete is identified by the record's nested type and last-state id,
            // the same pair used for the live lookup in RestoreHistoryRecordAsync.
            var lastStateId = record.GetLastStateId();

            await this.deletionService.DeleteAsync(
                record.GetNestedType(),
                lastStateId,
                false,
                restoreCtx);
        }
    }
}
