/*
 * Builds a rollback job that undeletes objects named by a set of change-record paths. BuildAsync
 * reads the records and groups them by original object id. For each object it works out the last
 * known state and whether the object is alive, soft-deleted or hard-deleted; a synced object also
 * gets its stored on-premises counterpart. All of these go into one RestorePlan, which keys items
 * by id so each object appears once. Link properties changed by the records are replayed to find
 * linked objects. The plan then becomes a single critical undelete action whose items are unique
 * by original path.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class RestorePlanBuilder : IRestorePlanBuilder
    {
        private readonly ILog logger;
        private readonly IQueryFactory queryFactory;
        private readonly IRequestService requestService;
        private readonly IRecycleBin recycleBin;
        private readonly IRecordsReplay recordsReplay;
        private readonly ILinkLookupService linkLookupService;
        private readonly IHybridService hybridService;
        private readonly IChunkReader chunkReader;
        private readonly ILastStateReader lastStateReader;
        private readonly IAnnotationLookup annotationLookup;

        public RestorePlanBuilder(IQueryFactory queryFactory, IRequestService requestService, IAnnotationLookup annotationLookup,
            IRecycleBin recycleBin, IRecordsReplay recordsReplay, ILinkLookupService linkLookupService, IHybridService hybridService, 
            IChunkReader chunkReader, ILastStateReader lastStateReader, ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.recycleBin = recycleBin;
            this.recordsReplay = recordsReplay;
            this.linkLookupService = linkLookupService;
            this.hybridService = hybridService;
            this.lastStateReader = lastStateReader;
            this.chunkReader = chunkReader;
            this.annotationLookup = annotationLookup;
        }

        /// <summary>
        /// Any failure is logged as a warning and rethrown, so callers still get the exception. The
        /// job is returned unconfigured, and its description names each distinct object in the plan
        /// once.
        /// </summary>
        public async Task<job> BuildAsync(restorePlanOptions options)
        {
            try
            {
                var records = await ReadRecordsAsync(options.records);

                var plan = await CollectObjectsAsync(records);

                var restorePlan = CreateUndeleteAction(options, plan);

                return new rollbackJob
                {
                    actions = new []
                    {
                        restorePlan
                    },
                    configured = false,
                    description = "Restore objects: " + string.Join(", ", plan.Items.Select(item => item.ObjectName).Distinct())
                };
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to process restore plan options", ex);
                throw;
            }
        }

        /// <summary>
        /// Soft-deleted items are always candidates, while hard-deleted ones join only when
        /// createHardDeletedObjects is set. Items without records are dropped. Ordering by
        /// ObjectNature follows the enum values: Other, AD, Office, then Synced.
        /// </summary>
        private undeleteActionConfig CreateUndeleteAction(restorePlanOptions options, RestorePlan restorePlan)
        {
            var items = new List<undeleteActionItem>();
            var objects = restorePlan.SoftDeleted;
            if (options.createHardDeletedObjects)
                objects = objects.Concat(restorePlan.HardDeleted);
            var deletedItems = objects.Where(item => item.Records.Any()).OrderBy(item => item.ObjectNature);
            foreach (var deletedItem in deletedItems)
            {
                // The first item added for a path wins. A linked object added earlier therefore
                // blocks a later main item with the same path, and that item's synchronize flag is
                // never computed.
                if (!items.Any(item => item.path == deletedItem.OriginalPath))
                {
                    var actionItem = new undeleteActionItem
                    {
                        description = deletedItem.ObjectName + " (" + deletedItem.ObjectType + ")",
                        path = deletedItem.OriginalPath,
                        synchronize = CheckSyncRequired(deletedItem, restorePlan)
                    };
                    items.Add(actionItem);

                    if (options.undeleteLinkedObjects)
                    {
                        if (deletedItem.Links.Any())
                        {
                            foreach (var linkItem in deletedItem.Links)
                            {
                                // Linked objects are added without checking whether they are
                                // deleted, and their synchronize flag keeps its default.
                                if (!items.Any(item => item.path == linkItem.OriginalPath))
                                    items.Add(new undeleteActionItem
                                    {
                                        description = linkItem.ObjectName + " (" + linkItem.ObjectType + ")",
                                        path = linkItem.OriginalPath
                                    });
                            }
                        }
                    }
                }
            }
            return new undeleteActionConfig
            {
                critical = true,
                name = "Undelete Objects",
                items = items.ToArray()
            };
        }

        /// <summary>
        /// Only a hybrid item with an on-premises source can need a sync. It needs one when it
        /// links to an Office object, when any modified property has no synced counterpart for its
        /// type, or when another plan item links to it.
        /// </summary>
        private bool CheckSyncRequired(RestorePlanItem hybridItem, RestorePlan restorePlan)
        {
            if (!hybridItem.IsHybrid || hybridItem.OnPremSource == null)
                return false;

            if (hybridItem.Links.Any(item => item.ObjectNature == ObjectNature.Office))
                return true;

            if (hybridItem.Records.SelectMany(record => record.GetModifiedProps())
                .Distinct().Any(prop => annotationLookup.GetSyncedProperty(hybridItem.ObjectType, prop) == null))
                return true;

            return restorePlan.Items.Any(item => item.HasLink(hybridItem));
        }

        private async Task<IEnumerable<GraphObject>> ReadRecordsAsync(string[] recordItems)
        {
            // Each entry is parsed as a path, and only its last key is kept as the record id.
            var recordKeys = recordItems.Select(item => queryFactory.CreatePath(item).LastKey);

            var records = await chunkReader
                .ReadAsync(new[] { GraphPath.ChangeRecords }, recordKeys, "id", null, null, ExecutionFlow.LowPriority);
            // Sorting newest first means the first record in each group in CollectObjectsAsync is
            // the latest change for that object.
            return records.OrderByDescending(item => item.GetCreationDateTime());
        }

        private async Task<RestorePlan> CollectObjectsAsync(IEnumerable<GraphObject> records)
        {
            var plan = new RestorePlan();
            // GroupBy keeps source order, so each group also stays newest first.
            foreach (var entityRecords in records.GroupBy(item => item.GetOriginalId()))
            {
                var entityRecord = entityRecords.First();
                // The last state id and type come from the newest record of the object.
                var planItem = await CreatePlanItemAsync(entityRecord.GetLastStateId(), entityRecord.GetNestedType(), records, plan);
                // Only modified properties that are valid links for this object type are replayed.
                // The case-insensitive set means one property spelled with different casing is
                // replayed once.
                var monitoredLinks = entityRecords.SelectMany(item => item.GetModifiedProps()).Where(item => linkLookupService.IsValidLink(planItem.ObjectType, item)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var linkProp in monitoredLinks)
                {
                    var linksToAdd = new List<GraphObject>();
                    // The replay fills linksToAdd with the objects linked through linkProp, using
                    // only this object's records.
                    await recordsReplay.ApplyLinkChangesAsync(linksToAdd, entityRecords.ToList(), linkProp);

                    if (linksToAdd.Any())
                    {
                        var linkInfo = linkLookupService.GetLinkInfo(planItem.ObjectType, linkProp);
                        foreach (var linkItem in linksToAdd)
                        {
                            var linkPlanItem = await CreatePlanItemAsync(linkItem.GetId(), linkItem.GetObjectType(), records, plan);
                            // For a back-link, the link is recorded on the linked item pointing
                            // back to this one. It goes between on-premises sources only when this
                            // item is hybrid, the reversed property is synced for the linked type,
                            // and both items have sources. Otherwise it goes between the cloud
                            // items.
                            if (linkInfo.IsBackLink && linkInfo.ReversedProperty != null)
                            {
                                var reversedSyncedProp = annotationLookup.GetSyncedProperty(linkPlanItem.ObjectType, linkInfo.ReversedProperty);
                                if (planItem.IsHybrid && reversedSyncedProp != null && linkPlanItem.OnPremSource != null && planItem.OnPremSource != null)
                                    linkPlanItem.OnPremSource.AddLink(planItem.OnPremSource);
                                else
                                    linkPlanItem.AddLink(planItem);
                            }
                            else
                            {
                                // Forward links mirror the back-link case. The synced-property
                                // check uses this item's type, and the link is recorded on this
                                // item.
                                var syncedProp = annotationLookup.GetSyncedProperty(planItem.ObjectType, linkInfo.Property);
                                if (planItem.IsHybrid && syncedProp != null && planItem.OnPremSource != null && linkPlanItem.OnPremSource != null)
                                    planItem.OnPremSource.AddLink(linkPlanItem.OnPremSource);
                                else
                                    planItem.AddLink(linkPlanItem);
                            }
                        }
                    }
                }
            }
            return plan;
        }

        /// <summary>
        /// An object reached both as a record owner and through a link gets only one plan item,
        /// because an existing item for the id is returned. The last state is read before that
        /// lookup, so it is fetched even when the item already exists.
        /// </summary>
        private async Task<RestorePlanItem> CreatePlanItemAsync(string lastStateId, string objectType, IEnumerable<GraphObject> records, RestorePlan plan)
        {
            var lastState = await lastStateReader.ReadAsync(objectType, lastStateId);
            var planItem = plan.Get(lastStateId);
            if (planItem != null)
                return planItem;

            planItem = plan.Add(lastState);

            planItem.ObjectState = await GetObjectStateAsync(lastState.GetOriginalPath());
            // Records are taken from the full record set by original id, so an object reached only
            // through a link may get none. CreateUndeleteAction then skips it.
            planItem.Records = records.Where(item => item.GetOriginalId() == planItem.OriginalId).ToArray();

            // Only synced objects look for an on-premises counterpart. The counterpart is added to
            // the plan once and shared by every item that finds it.
            if (planItem.ObjectNature == ObjectNature.Synced)
            {
                var onPremObject = await hybridService.FindStoredOnPremObjectAsync(lastState);
                if (onPremObject != null)
                {
                    var onPremId = onPremObject.GetId();
                    var onPremItem = plan.Get(onPremId);
                    if (onPremItem == null)
                    {
                        onPremItem = plan.Add(onPremObject);
                        onPremItem.Records = records.Where(item => item.GetOriginalId() == onPremObject.GetOriginalId()).ToArray();
                        onPremItem.ObjectState = await GetObjectStateAsync(onPremObject.GetOriginalPath());
                    }
                    // OnPremSource stays null when no stored on-premises object is found.
                    // CheckSyncRequired and the link handling fall back to cloud-only behaviour in
                    // that case.
                    planItem.OnPremSource = onPremItem;
                }
            }
            return planItem;
        }

        private async Task<ObjectState> GetObjectStateAsync(string objectPath)
        {
            // A live object is reported as Alive without a recycle bin query. Otherwise the
            // recycle bin decides between soft and hard deletion, and anything not found there
            // counts as hard-deleted.
            if (await requestService.ExistsAsync(objectPath))
                return ObjectState.Alive;

            return await recycleBin.IsSoftDeletedAsync(objectPath) ? ObjectState.SoftDeleted : ObjectState.HardDeleted;
        }
    }
}
