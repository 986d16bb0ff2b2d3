/*
 * Keeps the stored links of a backed-up parent object in line with the links seen live.
 * SaveLinksAsync matches live linked items against stored link references, creates the missing
 * links, deletes the stale ones and hands the resulting LinkChange to the records collector. When
 * a removed link is a containment link, DeleteContainedObjectsAsync marks the contained objects as
 * deleted unless other links still point to them. The remaining helpers read last states under the
 * "history" path, by id or by original id. They fill LinkEntity descriptors from the in-memory
 * entity set state first and read from storage only for ids still lacking a last state id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Microsoft.Extensions.Primitives;
using id = Cyverex.ServiceManager.Schema.Contracts.Extensions.IdExtension;

namespace Cyverex.ServiceManager.Backup
{
    public partial class LinkBackupService : ILinkBackupService
    {
        /// <summary>
        /// Reconciles one link property of a parent: live items with no stored link get links
        /// created, and stored links left unmatched are deleted. When setState.FirstRun is set,
        /// links are still created and deleted, but they are not reported as Added or Removed items
        /// in the LinkChange.
        /// </summary>
        private async Task SaveLinksAsync(
            IJobActionContext context,
            GraphObject parent,
            EntitySetState setState,
            IEnumerable<GraphObject> liveItems,
            string linkProperty,
            IBackupCounters counters,
            string correlationId = null,
            historyRecordKind recordKind = default,
            string sourceId = null,
            DateTime? changeTime = null
        )
        {
            // All changes recorded from this call share one correlation id, which is also passed
            // to contained-object deletions, so a new GUID is made when the caller gives none.
            if (string.IsNullOrEmpty(correlationId))
                correlationId = Guid.NewGuid().ToString();

            var parentLastStateId = parent.GetId();
            // Without the parent's id no stored links can be queried, so the call only logs a
            // warning and stops.
            if (parentLastStateId == null)
            {
                logger.Warn($"Parent last state Id is missing. Object: {parent}");
                return;
            }

            IEnumerable<Reference> references = linkService.GetReferences(setState.Partition.tableName, linkProperty);
            // Stops only when both sides are empty; if liveItems is empty but references exist, it
            // continues so that stale stored links can still be deleted.
            if (!references.Any() && !liveItems.Any())
                return;

            LinkPropInfo linkInfo = linkLookupService.GetLinkInfo(parent.GetObjectType(), linkProperty);
            // Reads all stored links of the parent in one query; the returned array is then
            // changed in place to record which links were matched.
            ReferenceValue[] links = await linkService.QueryLinksAsync(references, new[] { parentLastStateId });
            List<GraphObject> createdLinks = new List<GraphObject>();
            foreach (IGrouping<string, GraphObject> groupedByType in liveItems.GroupBy(item => item.GetObjectType()))
            {
                // Runs for each type group before matching; its return value is not used here.
                await ReadNewestLinksAsync(setState, groupedByType.Key, linkInfo, groupedByType, counters, context);

                List<string> missingLinkIds = new List<string>();
                foreach (GraphObject linkedEntity in groupedByType)
                {
                    var linkLastStateId = linkedEntity.GetId();
                    // A match needs both ends equal; the LeftId null check skips links already
                    // claimed by an earlier live item, so each stored link is matched at most
                    // once.
                    ReferenceValue link = links.FirstOrDefault(link =>
                        link.LeftId != null
                        && link.LeftId.IsIdEqual(parentLastStateId)
                        && link.RightId.IsIdEqual(linkLastStateId)
                    );

                    if (link == null)
                    {
                        missingLinkIds.Add(linkLastStateId);
                        // On a first run the link is still created below, but it is not reported
                        // as an addition.
                        if (!setState.FirstRun)
                            createdLinks.Add(linkedEntity);

                        continue;
                    }

                    // Clearing both ids marks the stored link as still live, and any link whose
                    // LeftId is still set after the loop is deleted. Example: with stored links to
                    // A, B and C and live items A and C, only B keeps its LeftId.
                    link.LeftId = null;
                    link.RightId = null;
                }

                if (missingLinkIds.Any())
                {
                    logger.Info($"Creating {missingLinkIds.Count} links for {setState.Partition.name}:{parentLastStateId} Live: {liveItems.Count()} Stored: {links.Length}");

                    // The linked type's entity set is resolved for each type group, so ids are
                    // allocated against that type's set.
                    EntitySetState linkedState = await GetLinkedEntitySetAsync(setState, groupedByType.Key, true);
                    LinkIds[] linksBulk = AllocateLinkIds(parentLastStateId, missingLinkIds.ToArray(), setState, linkedState, linkProperty);
                    await CreateLinksNoResultsAsync(linksBulk, false);
                }
            }

            var linkChange = new LinkChange { Entity = parent, LinkInfo = linkInfo, Added = createdLinks, CorrelationId = correlationId, ChangeTime = changeTime, SourceId = sourceId };
            // Depends on the ids cleared above, so only stored links that no live item matched
            // remain.
            ReferenceValue[] deletedRefs = links.Where(item => item.LeftId != null && parentLastStateId == item.LeftId).ToArray();
            if (deletedRefs.Any())
            {

                logger.Info($"Deleting {deletedRefs.Length} links for {setState.Partition.name}:{parentLastStateId} Live: {liveItems.Count()} Stored: {links.Length}");

                if (!setState.FirstRun)
                {
                    var rightIds = deletedRefs.Select(item => item.RightId).ToArray();
                    // Runs before DeleteLinksAsync, so the removed objects' last states are read
                    // under the parent's history path while the links are still in place.
                    linkChange.Removed = await ReadLastStateLinksAsync(setState.Partition.name, parentLastStateId, parent.GetObjectType(), linkInfo, rightIds);
                }

                foreach (var groupByType in deletedRefs.GroupBy(item => item.TypeId))
                {
                    // Each group's TypeId selects the Reference it came from, and that Reference's
                    // RightType is passed to DeleteLinksAsync.
                    Reference reference = references.FirstOrDefault(item => item.Id == groupByType.Key);
                    await DeleteLinksAsync(setState.Partition.tableName, parentLastStateId, reference.RightType, groupByType.Select(item => item.RightId), linkProperty);
                }

                // A contained link owns its target, so removing the link also removes the target
                // object.
                if (linkChange.LinkInfo.Contained && linkChange.Removed.Any())
                {
                    // Delete these objects
                    await DeleteContainedObjectsAsync(setState, linkChange.Removed, linkChange.CorrelationId, counters);
                }
            }

            // Nothing is recorded when the change has no added or removed links.
            if (!linkChange.IsEmpty())
            {
                await recordsCollector.AddLinkChangeAsync(linkChange, setState, recordKind, counters);
            }
        }

        /// <summary>
        /// Marks contained objects as deleted by patching them, and records each deletion against
        /// the entity set of its own type.
        /// </summary>
        private async Task DeleteContainedObjectsAsync(EntitySetState setState, IEnumerable<GraphObject> containedObjects, string correlationId, IBackupCounters counters)
        {
            foreach (IGrouping<string, GraphObject> groupType in containedObjects.GroupBy(item => item.GetObjectType()))
            {
                EntitySetState linkedEntityState = await GetLinkedEntitySetAsync(setState, groupType.Key, true);
                foreach (GraphObject deletedItem in groupType)
                {
                    // An object that other links still reference is kept; only contained objects
                    // with no remaining links get the deletion patch.
                    var dependentLinks = await linkService.HasLinksAsync(linkedEntityState.Partition.tableName, deletedItem.GetId());
                    if (dependentLinks)
                    {
                        logger.Info($"Contained object won't be deleted due to links presence: {deletedItem}");
                        continue;
                    }

                    logger.Info($"Deleting contained object: {deletedItem}");

                    var deletionPatch = new GraphObject();
                    // Both timestamps take the snapshot's creation time, so the deletion is dated
                    // to the snapshot rather than to the current clock.
                    deletionPatch.Set("deletedDateTime", new DateTimeOffset(setState.SnapshotState.CreationTime), false);
                    deletionPatch.Set("snapshotDateTime", new DateTimeOffset(setState.SnapshotState.CreationTime), false);
                    await requestService.UpdateAsync(deletedItem.GetObjectPath(), deletionPatch, true, flow: ExecutionFlow.Rerun);

                    // Save last state written to the last states state
                    var result = new LastStateWriteResult { Kind = LastStateUpdateKind.Modified, CorrelationId = correlationId, Previous = deletedItem, };
                    // Previous keeps the unpatched object, and the patch is merged into a clone,
                    // so Previous is left unchanged.
                    result.Entity = deletedItem.Clone();
                    result.Entity.Merge(deletionPatch, false);

                    await recordsCollector.AddDeletionAsync(result, linkedEntityState, counters);
                }
            }
        }

        /// <summary>
        /// Fetches linked objects that were not found in the backup through externalLinkService,
        /// then passes them by type through ReadNewestLinksAsync and collects what it returns. Any
        /// exception is logged and the objects gathered so far are returned, so callers get a
        /// partial or empty list instead of an error.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> SaveMissingObjectsAsync(IJobActionContext context, ILazyEntity parentEntity, LinkPropInfo linkPropInfo, EntitySetState setState, IEnumerable<CachedLinkItem> linkedItems, IBackupCounters counters)
        {
            List<GraphObject> results = new List<GraphObject>();
            try
            {
                logger.Info("Saving missing links. Property: " + linkPropInfo.Property + " Ids: " + string.Join(" ,", linkedItems.Select(a => a.OriginalId)));
                var fetchedMissingObjects = await externalLinkService.LookupAsync(parentEntity, linkPropInfo, linkedItems);
                foreach (IGrouping<string, GraphObject> groupedByType in fetchedMissingObjects.GroupBy(item => item.GetObjectType()))
                {
                    var objects = await ReadNewestLinksAsync(setState, groupedByType.Key, linkPropInfo, groupedByType, counters, context);
                    results.AddRange(objects);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to save missing objects " + string.Join(" ,", linkedItems.Select(a => a.OriginalId)), ex);
            }

            return results;
        }

        private async Task<IEnumerable<GraphObject>> ReadLastStateLinksAsync(string partitionName, string lastStateId, string objectType, LinkPropInfo linkPropInfo, IEnumerable<string> rightIds)
        {
            // Links of a last state are read under
            // history/partition/lastStateId/objectType/property.
            string[] path = new[] { "history", partitionName, lastStateId, objectType, linkPropInfo.Property };
            if (linkPropInfo.MultiValued)
            {
                // For a multi-valued property, the children whose id is in rightIds are read in
                // chunks.
                return await chunkReader.ReadAsync(path, rightIds, "id", null, flow: ExecutionFlow.AccessCache);
            }

            var singleLink = await requestService.TryGetAsync(path, flow: ExecutionFlow.AccessCache);
            // A single-valued property has one object at the path, and it is returned only if its
            // id is among rightIds. Example: if the path holds X and rightIds holds only Y, the
            // result is empty.
            if (singleLink == null || !rightIds.Any(item => item.IsIdEqual(singleLink.GetId())))
            {
                return Array.Empty<GraphObject>();
            }

            return new[] { singleLink } as IEnumerable<GraphObject>;
        }

        /// <summary>
        /// Reads last states directly under history/partition, matching on their "id".
        /// </summary>
        private Task<IEnumerable<GraphObject>> ReadLastStatesAsync(string partitionName, IEnumerable<string> ids)
        {
            return chunkReader.ReadAsync(new[] { "history", partitionName }, ids, "id", null, flow: ExecutionFlow.AccessCache);
        }

        private ILazyEntity GetLazyLastState(EntitySetState setState, EntityState entityState)
        {
            // Returns null here, so callers must handle a missing lazy entity.
            if (entityState.LastStateId == null)
            {
                logger.Warn("Unable to read the last object state. Id: " + entityState.LastStateId + " Type: " + setState.Type);
                return null;
            }

            // The request is not sent here; the delegate only builds the history path and uses the
            // AccessCacheOnly flow when it is invoked.
            Func<Task<GraphObject>> action = () => requestService.GetAsync(GraphPath.Build("history", setState.Partition.name, entityState.LastStateId), flow: ExecutionFlow.AccessCacheOnly);
            return lazyEntity.CreateInstance(action);
        }

        /// <summary>
        /// Escapes ids with UriHelper.EscapeValue before matching on originalId, and limits the
        /// read to the id, originalId and deletedDateTime fields.
        /// </summary>
        private Task<IEnumerable<LinkEntity>> ReadLastStateIdsAsync(EntitySetState linkedState, IEnumerable<string> linkOriginalIds, string objectType)
        {
            return GetLinkEntitiesAsync(
                linkedState,
                linkOriginalIds,
                objectType,
                missingIds => chunkReader.ReadAsync(new[] { "history", linkedState.Partition.name }, missingIds.Select(id => UriHelper.EscapeValue(id)).ToArray(), "originalId", null, new[] { "id", "originalId", "deletedDateTime" }, flow: ExecutionFlow.AccessCache)
            );
        }

        /// <summary>
        /// Uses the same resolution as above, but the reader returns full last-state objects and
        /// the ids are not escaped.
        /// </summary>
        private Task<IEnumerable<LinkEntity>> GetLinkEntitiesAsync(EntitySetState linkedState, IEnumerable<string> linkOriginalIds, string objectType)
        {
            return GetLinkEntitiesAsync(
                linkedState,
                linkOriginalIds,
                objectType,
                missingIds => ReadLastStatesByOriginalIdAsync(linkedState.Partition.name, missingIds, objectType)
            );
        }

        /// <summary>
        /// Builds one LinkEntity per original id, fills it from the entity set state, and sends
        /// only the ids still lacking a LastStateId to the given reader.
        /// </summary>
        private async Task<IEnumerable<LinkEntity>> GetLinkEntitiesAsync(EntitySetState linkedState, IEnumerable<string> linkOriginalIds, string objectType, Func<IEnumerable<string>, Task<IEnumerable<GraphObject>>> reader)
        {
            // Null or empty input returns an empty sequence without calling the reader.
            if (linkOriginalIds == null || !linkOriginalIds.Any())
            {
                return Enumerable.Empty<LinkEntity>();
            }

            LinkEntity[] result = linkOriginalIds.Select(a =>
            {
                LinkEntity entity = new LinkEntity
                {
                    OriginalId = a,
                    ObjectType = objectType
                };

                // When cached state exists, its ObjectType, Deleted flag and LastStateId replace
                // the values given by the caller.
                EntityState linkedEntityState = linkedState.GetEntityState(a);
                if (linkedEntityState != null)
                {
                    entity.Deleted = linkedEntityState.Deleted;
                    entity.LastStateId = linkedEntityState.LastStateId;
                    entity.ObjectType = linkedEntityState.ObjectType;
                }

                return entity;
            }).ToArray();

            // Ids absent from the state are read from storage, and so are ids whose state exists
            // but has no LastStateId.
            var missingIds = result.Where(a => a.LastStateId == null).Select(a => a.OriginalId).ToArray();
            if (missingIds.Any())
            {
                IEnumerable<GraphObject> missingLinkEntities = await reader(missingIds);
                foreach (var linkedEntity in missingLinkEntities)
                {
                    var originalId = linkedEntity.GetOriginalId();
                    // Each fetched object fills the first entry that still has no LastStateId and
                    // an equal original id; ids the reader does not return stay without a
                    // LastStateId in the result.
                    LinkEntity missingLinkEntity = result.FirstOrDefault(a => a.LastStateId == null && a.OriginalId.IsIdEqual(originalId));
                    if (missingLinkEntity != null)
                    {
                        missingLinkEntity.SetProps(linkedEntity);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fills Props in place, with one read by original id, for the entries that have none;
        /// entries that already have Props are not read.
        /// </summary>
        private async Task ReadLinkEntityPropsAsync(EntitySetState linkedState, IEnumerable<LinkEntity> linkEntities, string objectType)
        {
            if (linkEntities == null || !linkEntities.Any())
            {
                return;
            }

            var missingItemIds = linkEntities.Where(a => a.Props == null).Select(a => a.OriginalId).ToArray();
            if (missingItemIds.Any())
            {
                IEnumerable<GraphObject> linkedEntities = await ReadLastStatesByOriginalIdAsync(linkedState.Partition.name, missingItemIds, objectType);
                foreach (var linkItem in linkedEntities)
                {
                    var originalId = linkItem.GetOriginalId();
                    // Takes the first entry with an equal original id, whether or not its Props
                    // are already set.
                    LinkEntity linkEntity = linkEntities.FirstOrDefault(item => id.IsIdEqual(item.OriginalId, originalId));
                    if (linkEntity != null)
                    {
                        linkEntity.SetProps(linkItem);
                    }
                }
            }
        }

        /// <summary>
        /// Reads full last states under history/partition, matching on originalId, through the
        /// AccessCache flow.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> ReadLastStatesByOriginalIdAsync(string partitionName, IEnumerable<string> ids, string objectType)
        {
            return await chunkReader.ReadAsync(new[] { "history", partitionName }, ids, "originalId", null, flow: ExecutionFlow.AccessCache);
        }
    }
}
