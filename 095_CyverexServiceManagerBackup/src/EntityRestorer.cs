/*
 * Restores properties from a backed-up entity state onto its live object and reports the result of
 * each property to the restore context. `RestorePropsAsync` compares the stored state with the
 * live state, `RestoreRecordPropsAsync` builds a patch from one change record, and
 * `RestorePropsToDateAsync` replays change records onto the stored state before comparing. All
 * three pass through `UpdateEntityAsync`, which runs every restore handler and then sends the
 * platform patch and, for a synced object, the on-premises patch through `UpdatePropsAsync`. When
 * the combined request fails, `RetryFailedPropsAsync` rereads the object to drop properties that
 * already match, and `UpdatePropsByPacksAsync` resends the rest one property or one pack at a
 * time.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Exceptions;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class EntityRestorer : IEntityRestorer
    {
        private readonly ILog logger;

        private readonly ISchema schema;

        /// <summary>
        /// Produces the list of changed properties. It is used both to build restore patches and to
        /// check which properties a failed request still left different.
        /// </summary>
        private readonly IBackupGraphComparatorInternal comparator;

        private readonly IRecordsReplay recordsReplay;
        private readonly IHybridService hybridService;
        private readonly IHistoryService historyService;

        private readonly IReaderFactory readerFactory;
        private readonly IJsonSerializer serializer;

        /// <summary>
        /// Sends patches to the target path. `TryUpdateAsync` returns a result with per-property
        /// outcomes, while `UpdateAsync` is called inside try/catch so that a throw is reported as
        /// a failure.
        /// </summary>
        private readonly IRestoreTracker restoreTracker;

        /// <summary>
        /// Every instance is given the update before anything is sent, so the order and contents of
        /// the handler set decide how the patch is split.
        /// </summary>
        private readonly IFactory<IRestoreHandler> handlers;

        private readonly IRequestService requestService;

        /// <summary>
        /// Rereads the object after a failed request so that properties which were applied anyway
        /// can be counted as succeeded.
        /// </summary>
        private readonly ILiveEntityReader liveEntityReader;

        public EntityRestorer(ISchema schema,
            ILiveEntityReader liveEntityReader,
            IBackupGraphComparatorInternal comparator,
            IRecordsReplay recordsReplay,
            IHybridService hybridService,
            IHistoryService historyService,
            IRestoreTracker restoreTracker,
            IJsonSerializer serializer,
            IReaderFactory readerFactory,
            IFactory<IRestoreHandler> handlers,
            IRequestService requestService,
            ILog logger)
        {
            this.logger = logger;

            this.comparator = comparator;

            this.schema = schema;
            this.recordsReplay = recordsReplay;
            this.hybridService = hybridService;
            this.historyService = historyService;

            this.readerFactory = readerFactory;

            this.handlers = handlers;

            this.serializer = serializer;
            this.restoreTracker = restoreTracker;
            this.requestService = requestService;
            this.liveEntityReader = liveEntityReader;
        }

        public async Task RestorePropsAsync(EntityPair entity, RestoreContext restoreCtx, bool undelete = false)
        {
            // Only the property names of the collected changes are used, so how the comparison
            // labels each change does not affect the patch.
            var changes = comparator.Compare(entity.LastState, entity.Live, false, useUndeleteAnnotations: undelete).CollectedChanges;

            // The three JSON dumps are built only at debug level, because serializing whole
            // objects on every restore would cost time for output that would be dropped.
            if (logger.IsDebugEnabled)
            {
                var storedDbg = serializer.Serialize(entity.LastState, true);
                var liveDbg = serializer.Serialize(entity.Live, true);
                var diffsDbg = serializer.Serialize(changes, true);

                logger.Debug($"Stored on restore: {storedDbg}");
                logger.Debug($"Live on restore: {liveDbg}");
                logger.Debug($"Changes on restore: {diffsDbg}");
            }

            var update = new GraphObject();

            // A property can appear in several changes, for example two nested fields of the same
            // address. `Distinct` makes each property appear once, set to its entire stored value.
            foreach (var propName in changes.Select(item => item.Property).Distinct())
            {
                update.Set(propName, entity.LastState.Get(propName), true);
            }

            await UpdateEntityAsync(entity, new EntityUpdate(update), restoreCtx);
        }

        public async Task RestoreRecordPropsAsync(EntityPair entity, GraphObject record, RestoreContext restoreCtx)
        {
            // The record's type must resolve in the schema; otherwise the restore stops with a bad
            // request before any history lookup or update.
            var recordType = schema.GetEntityType(record.GetObjectType());

            if (recordType == null)
            {
                throw new BadRequestException(Errors.Backup_UnableDetermineRecordType);
            }

            // The history info may be null, in which case null links are passed to the patch
            // builder.
            var object_wItsHistory = await historyService.GetEntityInfoAsync(entity.LastState.GetObjectType());

            var patch = recordsReplay.CreateRecordPatch(entity.Live, record, object_wItsHistory?.Links);

            await UpdateEntityAsync(entity, new EntityUpdate(patch), restoreCtx);
        }

        public async Task RestorePropsToDateAsync(EntityPair entity, DateTime dateTime, RestoreContext restoreCtx)
        {
            // Selects the change records of this stored entity whose snapshot is at or after the
            // given moment, formatted with the round-trip "O" specifier.
            var filterCriteria = $"lastStateId eq '{entity.LastState.GetId()}' and snapshotDateTime ge {dateTime:O}";

            var reader = readerFactory.CreateReader(Provider.Contracts.GraphPath.ChangeRecords, filterCriteria, null);

            var changeRecords = await reader.ReadAllAsync();

            // Records are ordered newest first before replay. No return value is kept from the
            // replay, so the comparison that follows reads whatever `entity.LastState` holds
            // afterward.
            changeRecords = changeRecords
                .OrderByDescending(item => item.Get<DateTimeOffset>("snapshotDateTime"))
                .ToList();

            recordsReplay.ApplyStructuredPropsChanges(entity.LastState, changeRecords, Array.Empty<string>());

            await RestorePropsAsync(entity, restoreCtx);
        }

        /// <summary>
        /// Sends a ready patch directly, without restore handlers, on-premises splitting or packs.
        /// Because the pack list is empty, a failed multi-property patch is retried one property at
        /// a time.
        /// </summary>
        public Task UpdatePropsAsync(GraphObject liveObject, GraphObject patch, RestoreContext restoreCtx)
        {
            var reportItem = new RestoreReportItem(liveObject);

            return UpdatePropsAsync(patch,
                Enumerable.Empty<PropertyPack>(),
                liveObject.GetOriginalPath(),
                restoreCtx,
                reportItem);
        }

        /// <summary>
        /// The update is read only after every handler has run, so the ignored names, the patches
        /// and the packs used below are whatever the handlers left in it.
        /// </summary>
        private async Task UpdateEntityAsync(EntityPair entity, EntityUpdate update, RestoreContext restoreCtx)
        {
            // The on-premises object is looked up only for synced live objects; otherwise the
            // target's on-premises source is null.
            var target = new UpdateTarget(schema, entity, await GetOnPremObjectAsync(entity.Live));

            foreach (var handler in handlers.GetInstances())
            {
                await handler.OnPreUpdateAsync(target, update, restoreCtx);
            }

            var reportItem = new RestoreReportItem(entity.Live, false);

            if (update.GetIgnoredNames().Any())
            {
                await restoreCtx.ReportSystemPropsAsync(reportItem, update.GetIgnoredNames());
            }

            if (update.GetNonRecoverableNames().Any())
            {
                await restoreCtx.ReportUnsupportedPropsAsync(reportItem, update.GetNonRecoverableNames());
            }

            // An empty platform patch sends no request and reports nothing for the platform side.
            if (!update.PlatformPatch.IsEmpty())
            {
                await UpdatePropsAsync(
                    update.PlatformPatch,
                    update.PlatformPacks,
                    target.LiveObject.GetOriginalPath(),
                    restoreCtx,
                    reportItem);
            }

            // The on-premises patch is sent only when a source object was found. It gets its own
            // report item, flagged true, pointing at the on-premises path.
            if (!update.OnPremPatch.IsEmpty() && target.OnPremSource != null)
            {
                var onPremReportItem = new RestoreReportItem(target.OnPremSource, true);

                await UpdatePropsAsync(
                    update.OnPremPatch,
                    update.OnPremPacks,
                    target.OnPremSource.GetOriginalPath(),
                    restoreCtx,
                    onPremReportItem);
            }

            // Without an on-premises source, synced properties that could not be handled are
            // reported as a single failure on the live object's report item.
            if (target.OnPremSource == null && update.FailedSyncedProps.Any())
            {
                await restoreCtx.ReportFailureAsync(reportItem, new IgnoredSyncedPropsException(update.FailedSyncedProps));
            }
        }

        private async Task UpdatePropsAsync(
            GraphObject update,
            IEnumerable<PropertyPack> packs,
            string targetPath,
            RestoreContext restoreCtx,
            RestoreReportItem reportItem)
        {
            var updateNames = update.GetPropertyNames();

            // The OData type annotation is excluded from the names that get reported, since it is
            // not a restorable property.
            var updatePropNames = updateNames
                .Where(item => item != "@odata.type")
                .ToHashSet();

            // A copy of the patch is kept so that the retry paths start from the patch as it was
            // before the request.
            var initialUpdate = update.Clone();

            var result = await restoreTracker.TryUpdateAsync(targetPath, update, restoreCtx);

            // Each failed property leaves the tracked set so that it is not reported again below.
            // Distinct unreported messages with exceptions are reported first. Otherwise the
            // fallback order is the last exception, then the last error-severity message wrapped
            // in an exception, then the overall failure; if all three are null, nothing is
            // reported.
            if (result.Response?.FailedProps?.Any() == true)
            {
                foreach (var failedProp in result.Response.FailedProps)
                {
                    updatePropNames.Remove(failedProp);

                    var propMsgs = result.Response.GetPropertyMessages(failedProp);

                    var failedPropMsgs = propMsgs
                        .Where(item => !item.IsReported && item.Exception?.Message != null)
                        .DistinctBy(item => item.Message);

                    if (failedPropMsgs.Any())
                    {
                        foreach (var message in failedPropMsgs)
                        {
                            await restoreCtx.ReportFailedPropAsync(reportItem, failedProp, message.Exception, true);
                        }
                    }
                    else
                    {
                        var ex = propMsgs.Where(item => item.Exception != null).LastOrDefault()?.Exception;

                        if (ex == null)
                        {
                            var violationMessage = propMsgs.Where(item => item.Severity == severity.error && item.Message != null).LastOrDefault()?.Message;

                            if (violationMessage != null)
                            {
                                ex = new ApplicationException(violationMessage);
                            }
                        }

                        if (ex == null)
                        {
                            ex = result.Failure;
                        }

                        if (ex != null)
                        {
                            await restoreCtx.ReportFailedPropAsync(reportItem, failedProp, ex, true);
                        }
                    }
                }
            }

            // Partially applied properties also leave the tracked set and are reported together as
            // partial.
            if (result.Response?.PartialProps?.Any() == true)
            {
                foreach (var partialProp in result.Response.PartialProps)
                {
                    updatePropNames.Remove(partialProp);
                }

                await restoreCtx.ReportPartialPropsAsync(reportItem, result.Response.PartialProps.ToArray());
            }

            // On failure, properties the response marks as succeeded are reported and removed. Any
            // names left are either failed outright or retried. For example, a patch holding only
            // `displayName` is reported failed at once, while a three-property patch spread over
            // several packs is retried.
            if (result.IsFailed)
            {
                if (result.Response?.SucceedProps?.Any() == true)
                {
                    foreach (var succeedProp in result.Response.SucceedProps)
                    {
                        updatePropNames.Remove(succeedProp);
                    }

                    await restoreCtx.ReportSucceedPropsAsync(reportItem, result.Response.SucceedProps.ToArray());
                }

                if (updatePropNames.Any())
                {
                    var initialUpdateNames = initialUpdate.Properties.Keys;

                    // The count covers every key of the original patch, including the type
                    // annotation if present. A single key, or keys all inside one pack, cannot be
                    // split any further, so a retry would only repeat the same request.
                    if (initialUpdateNames.Count == 1 || IsSinglePack(initialUpdateNames, packs))
                    {
                        await restoreCtx.ReportFailedPropsAsync(reportItem, initialUpdateNames, result.Failure);
                    }
                    else
                    {
                        await RetryFailedPropsAsync(result.Failure,
                            updatePropNames,
                            initialUpdate,
                            packs,
                            targetPath,
                            restoreCtx,
                            reportItem);
                    }
                }
            }
            else
            {
                // On success, every tracked name is reported as succeeded; failed and partial
                // properties were already removed above.
                await restoreCtx.ReportSucceedPropsAsync(reportItem, updatePropNames);
            }
        }

        /// <summary>
        /// Properties whose reread value equals the patch, and whose packs contain no
        /// still-differing property, are removed from the patch and reported as succeeded. Whatever
        /// remains in the patch is then resent in smaller portions.
        /// </summary>
        private async Task RetryFailedPropsAsync(
            Exception majorFailure,
            HashSet<string> updatePropNames,
            GraphObject initialUpdate,
            IEnumerable<PropertyPack> packs,
            string targetPath,
            RestoreContext restoreCtx,
            RestoreReportItem reportItem)
        {
            var updated = new HashSet<string>();

            // If the object cannot be reread, no property is treated as applied, and the whole
            // original patch goes to the per-pack step.
            var restoredObject = await liveEntityReader.TryGetAsync(targetPath, true);

            if (restoredObject != null)
            {
                var diffProps = comparator
                                    .Compare(restoredObject, initialUpdate, true)
                                    .CollectedChanges
                                    .Select(item => item.Property)
                                    .ToHashSet();

                foreach (var updatePropName in updatePropNames)
                {
                    if (!diffProps.Contains(updatePropName))
                    {
                        // A matching property stays in the patch if it shares a pack with a
                        // differing one. For example, with pack {a, b}, where a matches and b
                        // differs, a is kept so the pack is resent whole.
                        var packedWithDiff = packs
                            .Where(pack => pack.Contains(updatePropName))
                            .Any(pack => diffProps.Any(dp => pack.Contains(dp)));

                        if (!packedWithDiff)
                        {
                            initialUpdate.Remove(updatePropName);
                            updated.Add(updatePropName);
                        }
                    }
                }

                if (updated.Any())
                {
                    await restoreCtx.ReportSucceedPropsAsync(reportItem, updated);
                }
            }

            // The warning is logged whether or not the reread succeeded.
            logger.Warn("Failed to update structured props. Path: " + reportItem.Path + " : " + majorFailure.Message);

            if (updatePropNames.Any())
            {
                await UpdatePropsByPacksAsync(initialUpdate, updatePropNames, packs, targetPath, restoreCtx, reportItem);
            }
        }

        private async Task UpdatePropsByPacksAsync(
            GraphObject initialUpdate,
            HashSet<string> updatePropNames,
            IEnumerable<PropertyPack> packs,
            string targetPath,
            RestoreContext restoreCtx,
            RestoreReportItem reportItem)
        {
            // Collects every name written successfully by either loop, so a single success report
            // is made at the end.
            var restored = new HashSet<string>();

            foreach (var prop in initialUpdate)
            {
                // First pass: each property that belongs to no pack and is still tracked is sent
                // in its own request. A failure is reported for that property alone and does not
                // stop the others.
                if (!packs.Any(pack => pack.Contains(prop.Key)) && updatePropNames.Contains(prop.Key))
                {
                    try
                    {
                        var portion = new GraphObject();

                        portion.Set(prop.Key, prop.Value, true);

                        logger.Info("Restoring the single property " + prop.Key);

                        await restoreTracker.UpdateAsync(targetPath, portion, restoreCtx);

                        restored.Add(prop.Key);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Failed to update the single property " + prop.Key, ex);

                        await restoreCtx.ReportFailedPropAsync(reportItem, prop.Key, ex, true);
                    }
                }
            }

            // Second pass: a pack with at least one tracked name is sent as one request, using
            // every property of that pack still present in the patch. If the pack is empty there,
            // nothing is sent.
            foreach (var pack in packs)
            {
                if (pack.HasAny(updatePropNames))
                {
                    var portion = new GraphObject();

                    foreach (var prop in initialUpdate)
                    {
                        if (pack.Contains(prop.Key))
                        {
                            portion.Set(prop.Key, prop.Value, true);
                        }
                    }

                    if (!portion.IsEmpty())
                    {
                        var portionNames = portion.GetPropertyNames();

                        try
                        {
                            logger.Info("Restoring pack " + pack.Name);

                            await restoreTracker.UpdateAsync(targetPath, portion, restoreCtx);

                            restored.UnionWith(portionNames);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Failed to update the pack " + pack.Name + " properties", ex);

                            // A failed pack reports all of its sent properties as failed with the
                            // same exception, because the pack was applied as one unit.
                            await restoreCtx.ReportFailedPropsAsync(reportItem, portionNames, ex);
                        }
                    }
                }
            }

            await restoreCtx.ReportSucceedPropsAsync(reportItem, restored);
        }

        /// <summary>
        /// True only when there is exactly one pack and every name is in it, compared without
        /// regard to case. For example, names {a, B} and pack {A, b, c} give an intersection of 2,
        /// which equals 2. A null pack list gives false.
        /// </summary>
        private bool IsSinglePack(IEnumerable<string> propNames, IEnumerable<PropertyPack> packs)
        {
            return packs != null && packs.Count() == 1 && propNames.Intersect(packs.First().Props, StringComparer.OrdinalIgnoreCase).Count() == propNames.Count();
        }

        /// <summary>
        /// For objects that are not synced, null is returned at once without calling the hybrid
        /// service.
        /// </summary>
        private Task<GraphObject> GetOnPremObjectAsync(GraphObject liveObject)
        {
            if (!liveObject.IsSynced())
            {
                return Task.FromResult((GraphObject)null);
            }

            return hybridService.TryFindLiveOnPremObjectAsync(liveObject);
        }
    }
}
