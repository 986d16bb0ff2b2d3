using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using log4net;
using MoreLinq;

namespace Cyverex.ServiceManager.Backup;

public partial class LinkBackupService : ILinkBackupService
{
    private const int linksPageSize = 300;
    private const int batchSize = 20;
    private readonly ILog logger;
    private readonly ILinkService linkService;
    private readonly IPartitionService partitionService;
    private readonly IReaderFactory readerFactory;
    private readonly IEntityAdapter entityAdapter;
    private readonly ILinkLookupService linkLookupService;
    private readonly ConcurrentDictionary<string, long> linkTypeIds = new();
    private readonly ICheckpointService checkpointService;
    private readonly ILastStateWriter lastStateWriter;
    private readonly IChunkReader chunkReader;
    private readonly ISchema schema;
    private readonly IRecordsCollector recordsCollector;
    private readonly IRequestService requestService;
    private readonly IHistoryService historyService;
    private readonly IExternalLinks externalLinkService;
    private readonly IFactory<ILazyEntity> lazyEntity;
    private readonly INamedLocker rebuildLocker;
    private readonly IAnnotationLookup annotationLookup;

    public LinkBackupService(IPartitionService partitionService, ILinkService linkService,
        ILinkLookupService linkLookupService, ICheckpointService checkpointService, IReaderFactory readerFactory,
        IEntityAdapter entityAdapter, ILastStateWriter lastStateWriter, IRequestService requestService,
        IRecordsCollector recordsCollector, IHistoryService historyService, IChunkReader chunkReader,
        IExternalLinks externalLinkService, IFactory<ILazyEntity> lazyEntity, INamedLocker rebuildLocker,
        IAnnotationLookup annotationLookup, ISchema schema, ILog logger)
    {
        this.logger = logger;
        this.partitionService = partitionService;
        this.linkService = linkService;
        this.linkLookupService = linkLookupService;
        this.readerFactory = readerFactory;
        this.entityAdapter = entityAdapter;
        this.checkpointService = checkpointService;
        this.lastStateWriter = lastStateWriter;
        this.recordsCollector = recordsCollector;
        this.schema = schema;
        this.chunkReader = chunkReader;
        this.requestService = requestService;
        this.historyService = historyService;
        this.lazyEntity = lazyEntity;
        this.externalLinkService = externalLinkService;
        this.rebuildLocker = rebuildLocker;
        this.annotationLookup = annotationLookup;
    }

    public async Task ProcessLinksAsync(
        IJobActionContext context,
        IEnumerable<GraphObject> entities,
        EntitySetState setState,
        string linkProperty,
        int parallelismDegree,
        IBackupCounters counters)
    {
        logger.Debug($"Backing up {linkProperty} links. Degree: {parallelismDegree}");
        // Entities whose type does not support this link property are dropped before batching.
        entities = entities.Where(item => linkLookupService.IsValidLink(item.GetObjectType(), linkProperty));

        // Entities go in batches of 20, with up to parallelismDegree batches at once; each batch
        // holds its link entity set for the whole batch.
        await entities
            .Batch(batchSize)
            .PartitionAsync(parallelismDegree, batch =>
                BatchLinksAsync(context, batch.ToArray(), setState, linkProperty, counters));

        logger.Debug("Backed up " + linkProperty + " links");
    }

    public async Task SaveLinkedEntitiesAsync(
        IJobActionContext context,
        GraphObject parent,
        EntitySetState setState,
        IEnumerable<GraphObject> liveItems,
        string linkProperty,
        IBackupCounters counters)
    {
        await SaveLinksAsync(context, parent, setState, liveItems, linkProperty, counters);
    }

    public async Task BackupForwardLinksAsync(IJobActionContext context,
        EntitySetState state,
        IEnumerable<string> links,
        string filter,
        int parallelismDegree,
        IBackupCounters counters)
    {
        logger.Info($"Backing up links {string.Join(", ", links)}. Entity set items count: {state.TotalCount}");
        // Only live objects of this managed system are read; an extra filter is joined with "and"
        // so it can narrow the set but never widen it.
        var stateFilter = $"(managedSystemId eq '{state.SystemId}') and (deletedDateTime eq null)";

        if (!string.IsNullOrEmpty(filter))
        {
            stateFilter += $" and ({filter})";
        }

        // On a first run each link's linked state is allocated before any entity is read, so
        // processing finds them present.
        if (state.FirstRun)
        {
            foreach (var link in links)
            {
                await AllocateLinkedStateAsync(context, state, link);
            }
        }

        var reader = readerFactory.CreateReader(string.Join("/", "history", state.Partition.name), stateFilter, null);

        while (!reader.Finished)
        {
            var readEntities = await reader.ReadNextAsync();

            // An empty page ends the loop even if the reader does not report finished, so a
            // stalled reader cannot loop forever.
            if (!readEntities.Any())
            {
                break;
            }

            foreach (var link in links)
            {
                await ProcessLinksAsync(context, readEntities, state, link, parallelismDegree, counters);
            }

            // Cancellation is checked once per page, after all links of that page are done, so a
            // page is never left half processed across links.
            context.ThrowIfCancellationRequested();
        }
    }

    public async Task BackupDeltaLinksAsync(
        IJobActionContext context,
        EntitySetState setState,
        LinkPropInfo linkPropInfo,
        IBackupCounters counters)
    {
        logger.Info($"Backing up delta links {linkPropInfo.Property} First: {setState.FirstRun} Sync: {setState.FullSync}");

        if (setState.FirstRun)
        {
            await CreateDeltaLinksAsync(context, setState, linkPropInfo, counters);
        }
        else if (setState.FullSync)
        {
            await SyncDeltaLinksAsync(context, setState, linkPropInfo, counters);
        }
        else
        {
            await UpdateDeltaLinksAsync(context, setState, linkPropInfo, counters);
        }
    }

    public async Task DeleteLinksAsync(IJobActionContext context, LastStateWriteResult deletion, EntitySetState setState, IBackupCounters counters)
    {
        // Deletion and undeletion of the same path take the same named lock, so their link
        // rebuilds never interleave.
        var locker = await this.rebuildLocker.LockAsync("rebuild_" + deletion.OriginalPath);

        try
        {
            this.logger.Info($"Deleted object links removal. Entity: {deletion.Entity}");

            var references = this.linkService.GetBackReferences(setState.Partition.tableName);
        
            foreach (var reference in references)
            {
                var links = await this.linkService.QueryRightLinksAsync(new[] { reference },
                    new[] { deletion.LastStateId });

                // entities may be of different type
                var partition = await this.partitionService.GetPartitionByTableAsync(reference.LeftType);
                var objects = await ReadLastStatesAsync(partition.entityType, links.Select(item => item.LeftId));

                logger.Info(
                    $"Deleted object back links removal. Prop: {reference.Relation} Count: {objects.Count()} Entity: {deletion.Entity}");

                foreach (var linkedTypeGroup in objects.GroupBy(item => item.GetObjectType()))
                {
                    var linkedState = await this.GetLinkedEntitySetAsync(setState, linkedTypeGroup.Key, false);

                    foreach (var linkedEntity in linkedTypeGroup)
                    {
                        // Linked objects that are themselves deleted keep their links and get no
                        // history record.
                        if (linkedEntity.IsValueSet("deletedDateTime"))
                        {
                            continue;
                        }

                        // History is written only when a link was actually removed, so a repeat
                        // deletion adds no duplicate record.
                        if ((await DeleteLinksAsync(reference.LeftType, linkedEntity.GetId(), reference.RightType, new[] { deletion.LastStateId }, reference.Relation)).Any())
                        {
                            var change = new LinkChange
                            {
                                LinkInfo = this.linkLookupService.GetLinkInfo(linkedEntity.GetObjectType(), reference.Relation),
                                Removed = new[] { deletion.Entity },
                                CorrelationId = deletion.CorrelationId,
                                Entity = linkedEntity,
                                SourceId = deletion.SourceId,
                                ChangeTime = deletion.ChangeTime
                            };
                    
                            await this.recordsCollector.AddLinkChangeAsync(change, linkedState, historyRecordKind.LinkDeleted, counters);
                        }
                    }
                }
            }
            
            // After the back links, each forward link of the deleted object is saved with an empty
            // live set, which removes all of them and records them as deleted.
            var info = await this.historyService.GetEntityInfoAsync(deletion.Entity.GetObjectType());
            
            foreach (var link in info.Links)
            {
                this.logger.Info($"Deleted object links removal. Prop: {link} Entity: {deletion.Entity}");

                await SaveLinksAsync(context, deletion.Entity, setState, Array.Empty<GraphObject>(), link, counters,
                    deletion.CorrelationId, historyRecordKind.LinkDeleted, deletion.SourceId, deletion.ChangeTime);
            }
        }
        finally
        {
            // The lock may be null, so it is released only when one was taken.
            locker?.Dispose();
        }
    }

    public async Task RebuildUndeletedLinksAsync(IJobActionContext context, LastStateWriteResult undeletion,
        IEnumerable<string> links,
        EntitySetState setState, IBackupCounters counters)
    {
        // Same lock name as DeleteLinksAsync, so an undelete waits for a running delete of the
        // same path.
        var locker = await this.rebuildLocker.LockAsync("rebuild_" + undeletion.OriginalPath);

        try
        {
            foreach (var link in links)
            {
                // Forward links of the restored object are rebuilt first, then links from other
                // objects that point at it.
                await RebuildLinkAsync(context, setState, link, undeletion, counters);
            }

            // backward links, entities pointing to this
            var references = this.linkService.GetBackReferences(setState.Partition.tableName);

            foreach (var reference in references)
            {
                var linked = await this.linkService.QueryRightLinksAsync(new[] { reference },
                    new[] { undeletion.LastStateId });

                // entities may be of different type
                var partition = await this.partitionService.GetPartitionByTableAsync(reference.LeftType);
                var objects = await ReadLastStatesAsync(partition.entityType, linked.Select(item => item.LeftId));

                foreach (var linkedTypeGroup in objects.GroupBy(item => item.GetObjectType()))
                {
                    var linkedState = await this.GetLinkedEntitySetAsync(setState, linkedTypeGroup.Key, false);
                
                    foreach (var item in linkedTypeGroup)
                    {
                        if (item.IsValueSet(Schema.Contracts.Constants.PropName.DeletedDateTime))
                        {
                            continue;
                        }

                        // A history record is written only when at least one back link was
                        // actually added.
                        if ((await SaveBackwardLinksAsync(context, item, linkedState, new[] { undeletion.Entity }, reference.Relation, counters)).Any())
                        {
                            // if any added, then writing to history
                            var change = new LinkChange
                            {
                                CorrelationId = undeletion.CorrelationId,
                                Entity = item,
                                LinkInfo = this.linkLookupService.GetLinkInfo(item.GetObjectType(),
                                    reference.Relation),
                                Added = new[] { undeletion.Entity },
                                SourceId = undeletion.SourceId,
                                ChangeTime = undeletion.ChangeTime
                            };

                            await this.recordsCollector.AddLinkChangeAsync(change, linkedState,
                                historyRecordKind.LinkUndeleted, counters);
                        }
                    }
                }
            }
        }
        finally
        {
            locker?.Dispose();
        }
    }

    private async Task BatchLinksAsync(IJobActionContext context, GraphObject[] batch, EntitySetState setState,
        string linkProperty, IBackupCounters counters)
    {
        // The link entity set is allocated before the items of the batch are saved.
        await this.GetOrCreateLinkEntitySetAsync(setState, linkProperty);
        {
            foreach (var item in batch)
            {
                // Cancellation is checked per item, so a cancelled job stops inside a batch rather
                // than at its end.
                context.ThrowIfCancellationRequested();
            
                // A failed live read (null) leaves the stored links of the item as they are.
                var liveItems = await GetLiveLinksAsync(item, linkProperty);

                if (liveItems != null)
                {
                    await SaveLinksAsync(context, item, setState, liveItems, linkProperty, counters);
                }
            }
        }
    }

    private async Task CreateDeltaLinksAsync(IJobActionContext context, EntitySetState setState,
        LinkPropInfo linkPropInfo,
        IBackupCounters counters)
    {
        logger.Info(
            $"Creating delta links {linkPropInfo.Property} First: {setState.FirstRun} Sync: {setState.FullSync}");

        // A first run needs a checkpoint state; without one the run stops here.
        var lastState = setState.CacheState.LastState ?? throw new InvalidOperationException("Empty checkpoint");
        var queries = new List<Reference> { new() { LeftType = lastState.Type, Relation = linkPropInfo.Property, RightType = setState.Type } };
        var linkSetState = await this.GetOrCreateLinkEntitySetAsync(setState, linkPropInfo.Property);

        foreach (var entityState in lastState.EntityStates)
        {
            // Deleted link records are skipped, and the object is read lazily only when a link
            // survives; a null or deleted object is not stored.
            await foreach (var query in this.linkService.QueryLinksAsync(queries, entityState.LastStateIds!, true))
            {
                if (query.ChangeKind == historyRecordKind.LinkDeleted)
                {
                    continue;
                }

                // it might be that link object was deleted in interim, ignore it
                var lazyEntity = this.lazyEntity.Create();

                lazyEntity.Initialize(() => this.lastStateWriter.ReadObjectAsync(lastState.Partition.entityType, query.ObjectId));

                var itemEntity = await lazyEntity.GetValueAsync();

                if (itemEntity != null && !itemEntity.IsValueSet(Schema.Contracts.Constants.PropName.DeletedDateTime))
                {
                    await AddOrUpdateEntityAsync(context, linkSetState, itemEntity, counters);
                }
            }
        }
    }

    private LinkIds[] AllocateLinkIds(string leftId, string[] rightIds, EntitySetState leftSetState, EntitySetState rightSetState, 
        string linkProperty)
    {
        // A left id that is not a GUID gives no links at all; right ids that are not GUIDs are
        // dropped one by one, so the result may be shorter than rightIds or empty.
        if (!Guid.TryParse(leftId, out var parsedLeftId))
        {
            return Array.Empty<LinkIds>();
        }

        // The type id is cached per left partition, right partition and property, e.g.
        // "3_7_members", so the lookup runs once per key. It blocks on the async call inside
        // GetOrAdd, and under a race the factory may run more than once.
        var key = $"{leftSetState.PartitionId}_{rightSetState.PartitionId}_{linkProperty}";
        var linkTypeId = this.linkTypeIds.GetOrAdd(key, _ => AsyncHelper.Run(() =>
            GetLinkTypeIdAsync(leftSetState, rightSetState, linkProperty)));

        return rightIds.Select(a =>
        {
            if (!Guid.TryParse(a, out var parsedRightId))
            {
                return null;
            }

            return new LinkIds
            {
                LeftId = parsedLeftId,
                RightId = parsedRightId,
                TypeId = linkTypeId
            };
        }).Where(a => a != null).ToArray();
    }

    private LinkIds[] AllocateBackLinkIds(string[] leftIds, string rightId, EntitySetState leftSetState, EntitySetState rightSetState,
        string linkProperty)
    {
        // Mirror of AllocateLinkIds with the sides swapped: one right id against many left ids,
        // with the same GUID rules and the same cache key.
        if (!Guid.TryParse(rightId, out var parsedRightId))
        {
            return Array.Empty<LinkIds>();
        }

        var key = $"{leftSetState.PartitionId}_{rightSetState.PartitionId}_{linkProperty}";
        var linkTypeId = this.linkTypeIds.GetOrAdd(key, _ => AsyncHelper.Run(() =>
            GetLinkTypeIdAsync(leftSetState, rightSetState, linkProperty)));

        return leftIds.Select(a =>
        {
            if (!Guid.TryParse(a, out var parsedLeftId))
            {
                return null;
            }

            return new LinkIds
            {
                LeftId = parsedLeftId,
                RightId = parsedRightId,
                TypeId = linkTypeId
            };
        }).Where(a => a != null).ToArray();
    }

    private async Task UpdateDeltaLinksAsync(IJobActionContext context, EntitySetState setState, LinkPropInfo linkPropInfo,
        IBackupCounters counters)
    {
        logger.Info($"Updating delta links {linkPropInfo.Property}");

        var lastState = setState.CacheState.LastState ?? throw new InvalidOperationException("Empty checkpoint");
        var queries = new List<Reference> { new() { LeftType = setState.Type, Relation = linkPropInfo.Property, RightType = lastState.Type } };
        var linkSetState = await this.GetOrCreateLinkEntitySetAsync(setState, linkPropInfo.Property);

        foreach (var entityState in lastState.EntityStates)
        {
            await foreach (var linkQuery in this.linkService.QueryLinksAsync(queries, entityState.LastStateIds!))
            {
                // Links already in the aux cache were handled earlier and are skipped; deleted
                // link records are skipped too, so this pass only adds links.
                if (setState.AuxCache.TryGetLinkId(linkQuery, out _))
                {
                    // if in the cache, then skip
                    continue;
                }

                var isRemoved = linkQuery.ChangeKind == historyRecordKind.LinkDeleted;

                if (isRemoved)
                {
                    continue;
                }

                var link = await this.lastStateWriter.ReadObjectAsync(setState.Partition.entityType, linkQuery.ObjectId);

                // by default all links are returned including deleted objects
                if (link != null && !link.IsValueSet(Schema.Contracts.Constants.PropName.DeletedDateTime))
                {
                    await AddOrUpdateEntityAsync(context, linkSetState, link, counters);

                    var change = new LinkChange
                    {
                        LinkInfo = linkPropInfo,
                        Added = new[] { link },
                        CorrelationId = linkQuery.CorrelationId,
                        Entity = await setState.GetLastStateDeltaItemAsync(entityState),
                        SourceId = linkQuery.SourceId,
                        ChangeTime = linkQuery.ChangeTime
                    };

                    await this.recordsCollector.AddLinkChangeAsync(change, linkSetState, historyRecordKind.LinkAdded,
                        counters);
                }
            }
        }
    }

    private async Task SyncDeltaLinksAsync(IJobActionContext context, EntitySetState setState, LinkPropInfo linkPropInfo,
        IBackupCounters counters)
    {
        logger.Info($"Syncing delta links {linkPropInfo.Property} Entity set items count: {setState.TotalCount}");

        // The unified directory object type mixes object types, so states are grouped by type and
        // groups whose type has no such link are skipped.
        if (setState.Type == "microsoft.ad.directoryObject")
        {
            // use unified directory object for links sync
            foreach (var group in setState.EntityStates.GroupBy(a => a.ObjectType))
            {
                var linkInfo = this.linkLookupService.GetLinkInfo(group.Key, linkPropInfo.Property);

                if (linkInfo == null)
                {
                    continue;
                }

                await SyncDeltaLinksAsync(context, setState, group, linkPropInfo, counters);
            }
        }
        else
        {
            await SyncDeltaLinksAsync(context, setState, setState.EntityStates, linkPropInfo, counters);
        }
    }

    private async Task SyncDeltaLinksAsync(IJobActionContext context, EntitySetState setState,
        IEnumerable<EntityState> entities, LinkPropInfo linkPropInfo,
        IBackupCounters counters)
    {
        foreach (var entityState in entities)
        {
            var lazyEntity = GetLazyLastState(setState, entityState);

            if (lazyEntity != null)
            {
                await SyncEntityDeltaLinksAsync(context, setState, linkPropInfo, entityState,
                    lazyEntity, counters);
            }
        }
    }

    private async Task SyncEntityDeltaLinksAsync(
        IJobActionContext context, 
        EntitySetState setState, 
        LinkPropInfo linkPropInfo,
        EntityState entityState, 
        ILazyEntity parent,
        IBackupCounters counters)
    {
        var propQuery = new Reference { LeftType = setState.Type, Relation = linkPropInfo.Property };
        var linkSetState = await GetOrCreateLinkEntitySetAsync(setState, linkPropInfo.Property);

        // query deltas reference links w/o a link type
        await foreach (var linkQuery in linkService.QueryLinksAsync(new[] { propQuery },
                           new[] { entityState.LastStateId }))
        {
            if (setState.AuxCache.TryGetLinkId(linkQuery, out _))
            {
                // if in the cache, then skip
                continue;
            }

            // Starts with the reference link itself; the forward branch appends external forward
            // links to it, while the back link branch discards this list.
            var linkItems = new List<CachedLinkItem> { linkQuery.LinkItem };
            var forwardLinkItems = new List<CachedLinkItem>();

            if (HasValidBackLink(linkPropInfo, linkQuery.RightType))
            {
                var backLinks = new List<CachedLinkItem>();

                await foreach (var item in externalLinkService.GetBackLinksAsync(parent,
                                   linkPropInfo.ReversedProperty))
                {
                    if (this.linkLookupService.IsValidLink(item.ObjectType, linkQuery.ReverseProperty, linkPropInfo.ObjectType, linkPropInfo.Property))
                    {
                        backLinks.Add(item);
                    }
                }

                // With a valid back link the forward list is replaced by back links read from the
                // reverse property, and the reference link item is kept aside as the only forward
                // item.
                linkItems = backLinks;
                forwardLinkItems.Add(linkQuery.LinkItem);
            }
            else
            {
                await foreach (var item in externalLinkService.GetForwardLinksAsync(parent, linkPropInfo))
                {
                    linkItems.Add(item);
                }
            }

            // know which links were deleted meanwhile between scans by reference link query
            var deleted = await GetExternalDeletedLinksAsync(setState, parent, linkPropInfo,
                linkItems);

            foreach (var item in deleted)
            {
                await this.externalLinkService.UpdateDeltaAsync(parent, linkPropInfo, item);
            }

            foreach (var item in linkItems)
            {
                if (setState.AuxCache.TryGetLinkId(item, out _))
                {
                    continue;
                }
                else if (deleted.Any(a => a.OriginalId == item.OriginalId))
                {
                    continue;
                }

                // Forward items are only the single reference link kept aside when back links
                // replaced the list; every other item is a back link, so left and right are
                // swapped and the item becomes the left side.
                var isForward = forwardLinkItems.Contains(item);
                var left = isForward ? (await parent.GetAsync()).GetId() : item.OriginalId;
                var right = isForward ? new[] { item.OriginalId } : new[] { (await parent.GetAsync()).GetId() };
                var leftType = isForward ? setState.Type : this.linkLookupService.GetReversedType(item.ObjectType);
                var leftSetState = isForward ? setState : await GetLinkedEntitySetAsync(setState, item.ObjectType, false);
                var rightType = isForward ? this.linkLookupService.GetReversedType(item.ObjectType) : setState.Type;
                var rightSetState = isForward ? await GetLinkedEntitySetAsync(setState, item.ObjectType, false) : setState;
                var linkInfo =
                    this.linkLookupService.GetLinkInfo(isForward ? leftType : rightType,
                        isForward ? linkPropInfo.Property : linkPropInfo.ReversedProperty);
                
                // Only the first caller to claim this left id for its type goes on; a repeat of
                // the same left object within this sync is skipped, so its links are not written
                // twice.
                if (!leftSetState.AllocatedCacheState.SetSelfId(leftType, left, out _))
                {
                    continue;
                }

                await foreach (var linkedEntity in this.externalLinkService.GetEntitiesAsync(leftSetState, left,
                                   item.ObjectType, new[] { item.OriginalId }))
                {
                    await AddOrUpdateEntityAsync(context, linkSetState, linkedEntity, counters);

                    var linkIds = AllocateLinkIds(left, right, leftSetState,
                        rightSetState, linkPropInfo.Property);

                    // The link ids are checkpointed before the history record, so the allocated
                    // pair is stored even if the later steps fail.
                    await this.checkpointService.SaveLinksCheckpointAsync(linkIds);

                    // write to history regardless entity was created or updated since UPDATED entity operation
                    // is not reflected in history by the nature of the links lookup
                    var changeItem = new LinkChange
                    {
                        LinkInfo = linkInfo,
                        Added = new[] { linkedEntity },
                        ChangeTime = DateTime.UtcNow
                    };

                    await this.recordsCollector.AddLinkChangeAsync(changeItem, linkSetState,
                        historyRecordKind.LinkAdded, counters);

                    // The delta is moved on only after the entity, checkpoint and history for this
                    // item are written.
                    await this.externalLinkService.UpdateDeltaAsync(parent, linkPropInfo, item);
                }
            }
        }
    }
    
    private async Task<IEnumerable<CachedLinkItem>> GetExternalDeletedLinksAsync(EntitySetState parentEntitySet,
        ILazyEntity parent,
        LinkPropInfo linkPropInfo, IEnumerable<CachedLinkItem> outerLinks)
    {
        var notFound = new List<CachedLinkItem>();
        var deleted = new List<CachedLinkItem>();

        // for each linked item we have to have object state (for partial entities loaded from expand, state is not available)
        foreach (var linkItem in outerLinks)
        {
            EntityState? state = null;

            // The first snapshot set that knows the id wins; an id unknown to every set counts as
            // not found, and a known live one is neither deleted nor not found.
            foreach (var set in parentEntitySet.SnapshotState.EntitySets)
            {
                state = set.GetEntityState(linkItem.OriginalId);

                if (state != null)
                {
                    break;
                }
            }

            if (state == null)
            {
                notFound.Add(linkItem);
            }
            else if (state.Deleted)
            {
                deleted.Add(linkItem);
            }
        }

        // for entities we've failed to get state, it might mean that unified directory entity is not replicated yet by backup service
        if (notFound.Any())
        {
            var states = await this.externalLinkService.GetDeletedAsync(parent, linkPropInfo, notFound);

            foreach (var item in notFound)
            {
                var state = states.FirstOrDefault(a => a.OriginalId == item.OriginalId);

                parentEntitySet.AuxCache.AllocateEntity(item.OriginalId, null, item.ObjectType, state != null,
                    item.SystemId);
            }
            
            deleted.AddRange(states);
        }

        return deleted;
    }

    /// <summary>
    /// A back link is used only when this property is itself forward, has a reversed property, and
    /// the linked object type is one of the linked types or derived from one.
    /// </summary>
    private bool HasValidBackLink(LinkPropInfo linkPropInfo, string linkObjectType)
    {
        return !linkPropInfo.IsBackLink &&
               linkPropInfo.ReversedProperty != null &&
               linkPropInfo.LinkedTypes.Any(l => this.schema.IsDerivedOrSameType(l, linkObjectType));
    }
}
