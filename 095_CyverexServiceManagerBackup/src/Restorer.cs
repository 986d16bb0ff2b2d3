/*
 * Restores a stored object's last state onto a live target: first its properties through the
 * entity restorer, then each contained link property through the link restorer. Change records are
 * read from the change-records path, filtered by last-state id and snapshot time, sorted newest
 * first and replayed into the last state before use. PrepareRestoreAsync builds a RestoreRequest
 * ahead of time, and the request overload of RestoreAsync later applies it, marks its records
 * processed and replays auxiliary records on other objects. Per-link and per-group failures are
 * logged and reported to the restore context, and the remaining work continues.
 */
namespace Cyverex.ServiceManager.Backup {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Backup.Contracts;
    using Cyverex.ServiceManager.Backup.Models;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Provider.Contracts.Reader;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Service.Contracts;
    using log4net;

    /// <summary>
    /// Keeps only injected services and no per-restore state; progress lives in the RestoreContext
    /// passed to each call.
    /// </summary>
    public class Restorer : IRestorer {
        private readonly ILog logger;
        private readonly IHistoryService historyService;

        private readonly IEntityRestorer entityRestorer;
        private readonly ILinkRestorer linkRestorer;

        private readonly IReaderFactory readerFactory;
        private readonly IRecordsReplay recordsReplay;

        private readonly ILinkLookupService linkLookupService;
        private readonly ILiveObjectAccessor objectAccessor;
        private readonly IAnnotationLookup annotationLookup;

        public Restorer(
            IHistoryService historyService,
            IEntityRestorer entityRestorer,
            ILinkRestorer linkRestorer,
            IReaderFactory readerFactory,
            IRecordsReplay recordsReplay,
            ILinkLookupService linkLookupService,
            ILiveObjectAccessor objectAccessor,
            IAnnotationLookup annotationLookup,
            ILog logger)
        {
            this.logger = logger;
            this.historyService = historyService;
            this.entityRestorer = entityRestorer;
            this.linkRestorer = linkRestorer;
            this.readerFactory = readerFactory;
            this.recordsReplay = recordsReplay;
            this.linkLookupService = linkLookupService;
            this.objectAccessor = objectAccessor;
            this.annotationLookup = annotationLookup;
        }

        public async Task RestoreAsync(EntityPair entity, DateTime dateTime, RestoreContext restoreCtx) {
            // The round-trip "O" format gives full ISO 8601 timestamps for the filter; the upper
            // bound is the restore's start time.
            string fromDate = dateTime.ToString("O");
            string toDate = restoreCtx.StartTime.ToString("O");
            this.logger.Info($"Restoring last state {entity.LastState}. Target: {entity.Live} Times: {fromDate} {toDate}");

            // Selects this last state's records taken between dateTime and the restore start, both
            // ends inclusive (ge/le); the id is quoted, the dates are not.
            string filter = $"lastStateId eq '{entity.LastState.GetId()}' and snapshotDateTime ge {fromDate} and snapshotDateTime le {toDate}";
            IList<GraphObject> recordObjects = await this.readerFactory.CreateReader(GraphPath.ChangeRecords, filter, null).ReadAllAsync();

            // Newest first, the order both the replay and each link restorer receive.
            List<GraphObject> records = recordObjects
                .OrderByDescending(item => item.Get<DateTimeOffset>("snapshotDateTime"))
                .ToList();

            // Replays into entity.LastState itself, so the properties restored next and the links
            // read from it reflect these records; the third argument is an empty string array.
            this.recordsReplay.ApplyStructuredPropsChanges(entity.LastState, records, Array.Empty<string>());

            await this.entityRestorer.RestorePropsAsync(entity, restoreCtx);
            IEnumerable<string> linkProperties = await this.GetTypeLinksAsync(entity.LastState.GetObjectType());

            foreach (string linkProperty in linkProperties) {
                // Called outside the try, so an exception it throws is not caught by the per-link
                // handler and leaves the loop.
                restoreCtx.ActionContext.ThrowIfCancellationRequested();

                try {
                    // Only this overload consults the annotation lookup; a disabled link is logged
                    // and skipped without touching the live object.
                    if (this.annotationLookup.IsRestoreDisabled(entity.LastState.GetObjectType(), linkProperty)) {
                        this.logger.Info($"Restore is disabled for {linkProperty}");
                        continue;
                    }

                    await this.linkRestorer.RestoreLinksAsync(linkProperty, entity.LastState, entity.Live, restoreCtx, records);
                } catch (Exception ex) {
                    // A failing link is logged and reported against the last state, and the loop
                    // goes on with the next link.
                    this.logger.Warn($"Failed to process link {linkProperty}", ex);
                    await restoreCtx.ReportFailureAsync(new RestoreReportItem(entity.LastState, false), ex);
                }
            }
        }

        /// <summary>
        /// Restores the object using already prepared request
        /// </summary>
        public async Task RestoreAsync(RestoreRequest request, GraphObject liveObject, RestoreContext restoreCtx, bool undelete = false) {
            this.logger.Info($"Restoring object {request.LastState}. Target: {liveObject}");
            // The undelete flag goes straight to the entity restorer; properties are restored
            // before any link.
            await this.entityRestorer.RestorePropsAsync(new EntityPair(liveObject, request.LastState), restoreCtx, undelete);

            foreach (LinkValues link in request.Links) {
                restoreCtx.ActionContext.ThrowIfCancellationRequested();

                try {
                    // Uses the items gathered by PrepareRestoreAsync instead of reading the last
                    // state again.
                    await this.linkRestorer.RestoreLinksAsync(link.Property, liveObject, link.Items, restoreCtx);
                } catch (Exception ex) {
                    this.logger.Warn($"Failed to process link {link.Property}", ex);
                    await restoreCtx.ReportFailureAsync(new RestoreReportItem(liveObject, false), ex);
                }
            }

            // All is used only for its side effect: the lambda always returns true, so All never
            // stops early and every applied record's id is added.
            request.AppliedRecords.All(r => {
                restoreCtx.AddProcessedRecord(r.GetId());
                return true;
            });

            if (request.AuxRecords.Any()) {
                // Each distinct last-state id among the auxiliary records forms one group with its
                // own child context. Example: records a1, a2 on state X and b1 on state Y give two
                // groups, X with two records and Y with one.
                foreach (IGrouping<string, GraphObject> group in request.AuxRecords.GroupBy(r => r.GetLastStateId())) {
                    RestoreContext childCtx = restoreCtx.CreateChild();
                    // The group's first record supplies the nested type and, if access fails, the
                    // path and name for the report.
                    GraphObject sample = group.FirstOrDefault();
                    ProtectedObject auxObject = null;

                    try {
                        // If the object for this last-state id can't be accessed, the failure goes
                        // to the child context and the whole group is skipped.
                        auxObject = await this.objectAccessor.AccessAsync(sample.GetNestedType(), group.Key, childCtx, childCtx.AllowedAccessFlags);
                    } catch (Exception ex) {
                        await childCtx.ReportFailureAsync(new RestoreReportItem(sample.GetOriginalPath(), sample.GetTargetObjectName(), sample.GetNestedType(), false), ex);
                        continue;
                    }

                    try {
                        // Replayed newest first, like the applied records.
                        List<GraphObject> auxRecords = group.OrderByDescending(item => item.Get<DateTimeOffset>("snapshotDateTime")).ToList();

                        foreach (GraphObject record in auxRecords) {
                            this.logger.Info($"Processing aux record {record}");
                            // The id is added to the parent context before the restore call, so a
                            // record whose restore throws still counts as processed.
                            restoreCtx.AddProcessedRecord(record.GetId());
                            await this.RestoreRecordAsync(auxObject, record, childCtx);
                        }
                    } catch (Exception ex) {
                        // One try covers the whole loop, so the first failing record ends its
                        // group; the failure is reported against the accessed live object and the
                        // next group proceeds.
                        await childCtx.ReportFailureAsync(new RestoreReportItem(auxObject.Live, false), ex);
                    }
                }
            }
        }

        public async Task<RestoreRequest> PrepareRestoreAsync(GraphObject storedObject, DateTime dateTime, RestoreContext restoreCtx, IEnumerable<GraphObject> extraRecords = null) {
            this.logger.Info($"Preparing last state {storedObject}.");
            RestoreRequest result = new RestoreRequest();

            // Unlike the first RestoreAsync overload, this filter has only a lower bound on
            // snapshot time.
            string filter = $"lastStateId eq '{storedObject.GetId()}' and snapshotDateTime ge {dateTime.ToString("O")}";
            result.AppliedRecords.AddRange(await this.readerFactory.CreateReader(GraphPath.ChangeRecords, filter, null).ReadAllAsync());

            // Extra records are appended with no id check, unlike the preserved records below.
            if (extraRecords != null) {
                foreach (GraphObject record in extraRecords) {
                    result.AppliedRecords.Add(record);
                }
            }

            // Later edits (removing preservedRecords, replaying changes) go to result.LastState,
            // the value Clone returned; storedObject is still what GetTypeLinksAsync and the link
            // restorer receive.
            result.LastState = storedObject.Clone();

            // Preserved records are split by owner: those whose last-state id matches this object
            // join AppliedRecords, all others become AuxRecords.
            IEnumerable<GraphObject> preservedRecordsObjects = storedObject.GetAsGraphCollection("preservedRecords");
            if (preservedRecordsObjects != null) {
                result.LastState.Remove("preservedRecords");

                // The Any check runs lazily while the list grows, so a record is skipped when its
                // id is already applied, including a duplicate earlier in preservedRecords itself.
                foreach (GraphObject record in preservedRecordsObjects.Where(p => p.GetLastStateId() == result.LastState.GetId() && !result.AppliedRecords.Any(r => r.GetId() == p.GetId()))) {
                    result.AppliedRecords.Add(record);
                }

                // The same running id check against AuxRecords adds each foreign record id at most
                // once.
                foreach (GraphObject record in preservedRecordsObjects.Where(p => p.GetLastStateId() != result.LastState.GetId() && !result.AuxRecords.Any(r => r.GetId() == p.GetId()))) {
                    result.AuxRecords.Add(record);
                }
            }

            // Sorting again after the merge puts fetched, extra and preserved records into one
            // newest-first list.
            result.AppliedRecords = result.AppliedRecords
                .OrderByDescending(item => item.Get<DateTimeOffset>("snapshotDateTime")).ToList();

            // Replays into result.LastState with the same empty third argument as the first
            // RestoreAsync overload.
            this.recordsReplay.ApplyStructuredPropsChanges(result.LastState, result.AppliedRecords, Array.Empty<string>());

            IEnumerable<string> linkProperties = await this.GetTypeLinksAsync(storedObject.GetObjectType());

            foreach (string linkProperty in linkProperties) {
                restoreCtx.ActionContext.ThrowIfCancellationRequested();

                try {
                    IEnumerable<GraphObject> restoredItems = await this.linkRestorer.PrepareRestoreAsync(linkProperty, storedObject, result.AppliedRecords);

                    // A null result leaves the link out of result.Links, so the request overload
                    // of RestoreAsync does not touch it.
                    if (restoredItems != null) {
                        result.Links.Add(new LinkValues { Property = linkProperty, Items = restoredItems });
                    }
                } catch (Exception ex) {
                    this.logger.Warn($"Failed to process link {linkProperty}", ex);
                    // This path reports through ReportFailedLinkAsync with the property name, and
                    // the request is still returned with the other links.
                    await restoreCtx.ReportFailedLinkAsync(linkProperty, new RestoreReportItem(storedObject, false), ex);
                }
            }

            return result;
        }

        /// <summary>
        /// The last state is used as given: no change records are read or replayed, and the link
        /// restorer gets no record list.
        /// </summary>
        public async Task RestoreAsync(EntityPair entity, RestoreContext restoreCtx) {
            this.logger.Info($"Restoring last state {entity.LastState}. Target: {entity.Live}");

            await this.entityRestorer.RestorePropsAsync(entity, restoreCtx);
            IEnumerable<string> linkProperties = await this.GetTypeLinksAsync(entity.LastState.GetObjectType());

            foreach (string linkProperty in linkProperties) {
                restoreCtx.ActionContext.ThrowIfCancellationRequested();

                try {
                    await this.linkRestorer.RestoreLinksAsync(linkProperty, entity.LastState, entity.Live, restoreCtx);
                } catch (Exception ex) {
                    this.logger.Warn($"Failed to process link {linkProperty}", ex);
                    await restoreCtx.ReportFailureAsync(new RestoreReportItem(entity.LastState, false), ex);
                }
            }
        }

        /// <summary>
        /// Applies one change record: properties through RestoreRecordPropsAsync, then each
        /// contained link through RestoreRecordLinksAsync against the live object.
        /// </summary>
        public async Task RestoreRecordAsync(EntityPair entity, GraphObject record, RestoreContext restoreCtx) {
            this.logger.Info($"Restoring props. Record: {record} last state {entity.LastState}. Target: {entity.Live}");

            await this.entityRestorer.RestoreRecordPropsAsync(entity, record, restoreCtx);
            IEnumerable<string> linkProperties = await this.GetTypeLinksAsync(entity.LastState.GetObjectType());

            foreach (string linkProperty in linkProperties) {

                try {
                    await this.linkRestorer.RestoreRecordLinksAsync(linkProperty, entity.Live, record, restoreCtx);
                } catch (Exception ex) {
                    this.logger.Warn($"Failed to process link {linkProperty}", ex);
                    await restoreCtx.ReportFailureAsync(new RestoreReportItem(entity.LastState, false), ex);
                }
            }
        }

        private async Task<IEnumerable<string>> GetTypeLinksAsync(string objectType) {
            // Restorer keeps no cache, so every restore call asks the history service again.
            EntityHistoryInfo historyDescriptor = await this.historyService.GetEntityInfoAsync(objectType);

            // Returns an empty list when the type has no history info. Only contained links are
            // kept, ordered by property name so processing order is stable.
            IEnumerable<string> linkProperties = historyDescriptor?.Links
                .Select(item => this.linkLookupService.GetLinkInfo(objectType, item))
                .Where(item => item != null && item.Contained).OrderBy(item => item.Property)
                .Select(item => item.Property).ToArray() ?? Array.Empty<string>();

            return linkProperties;
        }
    }
}
