/*
 * Backs up the links between graph objects and rebuilds them when objects are deleted or
 * undeleted. For forward links, entities are read page by page from a partition's history,
 * batched, and saved against their live links. On deletion or undeletion, the entities that point
 * at the object are found through back references. Their links are removed or re-added, and link
 * history is recorded only when something changed. Delete and undelete of the same path take the
 * same named lock. Link type ids are cached per partition pair and property, and this cache is
 * shared by all parallel batches.
 */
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
    /// <summary>
    /// ProcessLinksAsync groups entities into batches of this size. For example, 45 valid entities
    /// give batches of 20, 20 and 5.
    /// </summary>
    private const int batchSize = 20;
    private readonly ILog logger;
    private readonly ILinkService linkService;
    private readonly IPartitionService partitionService;
    private readonly IReaderFactory readerFactory;
    private readonly IEntityAdapter entityAdapter;
    private readonly ILinkLookupService linkLookupService;
    /// <summary>
    /// Caches link type ids under the key "leftPartitionId_rightPartitionId_property". It is a
    /// concurrent dictionary because parallel batches read and fill it at the same time.
    /// </summary>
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

    /// <summary>
    /// Keeps only entities whose object type accepts linkProperty. The filter is deferred, so it
    /// runs while the batches are enumerated. The batches are then handed to PartitionAsync with
    /// parallelismDegree, and each batch goes to BatchLinksAsync.
    /// </summary>
    public async Task ProcessLinksAsync(
        IJobActionContext context,
        IEnumerable<GraphObject> entities,
        EntitySetState setState,
        string linkProperty,
        int parallelismDegree,
        IBackupCounters counters)
    {
        logger.Debug($"Backing up {linkProperty} links. Degree: {parallelismDegree}");
        entities = entities.Where(item => linkLookupService.IsValidLink(item.GetObjectType(), linkProperty));

        await entities
            .Batch(batchSize)
            .PartitionAsync(parallelismDegree, batch =>
                BatchLinksAsync(context, batch.ToArray(), setState, linkProperty, counters));

        logger.Debug("Backed up " + linkProperty + " links");
    }

    /// <summary>
    /// Passes every argument straight to SaveLinksAsync. Callers that already hold the live linked
    /// items use this instead of reading them.
    /// </summary>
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

    /// <summary>
    /// Reads all non-deleted entities of the set's managed system from the partition's history and
    /// runs ProcessLinksAsync on each page, once per link. The links are handled in sequence, not
    /// in parallel with each other.
    /// </summary>
    public async Task BackupForwardLinksAsync(IJobActionContext context,
        EntitySetState state,
        IEnumerable<string> links,
        string filter,
        int parallelismDegree,
        IBackupCounters counters)
    {
        logger.Info($"Backing up links {string.Join(", ", links)}. Entity set items count: {state.TotalCount}");
        // With SystemId "s1" and filter "x eq 1", the final filter is "(managedSystemId eq 's1')
        // and (deletedDateTime eq null) and (x eq 1)". An empty or null filter leaves only the
        // first two clauses.
        var stateFilter = $"(managedSystemId eq '{state.SystemId}') and (deletedDateTime eq null)";

        if (!string.IsNullOrEmpty(filter))
        {
            stateFilter += $" and ({filter})";
        }

        // On the first run, the linked state for each link is allocated before any page is read.
        // Every link is then set up before its items are saved.
        if (state.FirstRun)
        {
            foreach (var link in links)
            {
                await AllocateLinkedStateAsync(context, state, link);
            }
        }

        // The reader path is "history/" followed by the partition name.
        var reader = readerFactory.CreateReader(string.Join("/", "history", state.Partition.name), stateFilter, null);

        // The loop ends either when the reader reports Finished or when a page comes back empty.
        // The empty-page check keeps the loop from spinning if Finished is never set.
        while (!reader.Finished)
        {
            var readEntities = await reader.ReadNextAsync();

            if (!readEntities.Any())
            {
                break;
            }

            foreach (var link in links)
            {
                await ProcessLinksAsync(context, readEntities, state, link, parallelismDegree, counters);
            }

            // Cancellation is checked only between pages. A page already started is processed for
            // all links before the job stops.
            context.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Delta links are handled entirely by the SaveLinksAsync overload that takes LinkPropInfo.
    /// This method only logs the flags of the run.
    /// </summary>
    public async Task BackupDeltaLinksAsync(
        IJobActionContext context,
        EntitySetState setState,
        LinkPropInfo linkPropInfo,
        IBackupCounters counters)
    {
        logger.Info($"Backing up delta links {linkPropInfo.Property} First: {setState.FirstRun} Sync: {setState.FullSync}");

        await SaveLinksAsync(context, linkPropInfo, setState, counters);
    }

    /// <summary>
    /// Removes links in two phases: first the links other entities hold to the deleted object, then
    /// the object's own links. The lock key "rebuild_" plus OriginalPath is the same one
    /// RebuildUndeletedLinksAsync uses, so a delete and an undelete of one path never interleave.
    /// </summary>
    public async Task DeleteLinksAsync(IJobActionContext context, LastStateWriteResult deletion, EntitySetState setState, IBackupCounters counters)
    {
        var locker = await this.rebuildLocker.LockAsync("rebuild_" + deletion.OriginalPath);

        try
        {
            this.logger.Info($"Deleted object links removal. Entity: {deletion.Entity}");

            // Each back reference describes a relation whose right side is this table. Links are
            // queried by the deleted object's last state id as the right id.
            var references = this.linkService.GetBackReferences(setState.Partition.tableName);
        
            foreach (var reference in references)
            {
                var links = await this.linkService.QueryRightLinksAsync(new[] { reference },
                    new[] { deletion.LastStateId });

                // entities may be of different type
                var partition = await this.partitionService.GetPartitionByTableAsync(reference.LeftType);
                // The left ids are read in the partition of the reference's left type, which can
                // differ from the deleted object's own partition.
                var objects = await ReadLastStatesAsync(partition.entityType, links.Select(item => item.LeftId));

                logger.Info(
                    $"Deleted object back links removal. Prop: {reference.Relation} Count: {objects.Count()} Entity: {deletion.Entity}");

                // Grouping by object type means the linked entity set is fetched once per type,
                // not once per entity.
                foreach (var linkedTypeGroup in objects.GroupBy(item => item.GetObjectType()))
                {
                    var linkedState = await this.GetLinkedEntitySetAsync(setState, linkedTypeGroup.Key, false);

                    foreach (var linkedEntity in linkedTypeGroup)
                    {
                        // Entities that are themselves already deleted are skipped, so they get no
                        // link change.
                        if (linkedEntity.IsValueSet("deletedDateTime"))
                        {
                            continue;
                        }

                        // A history record is written only when DeleteLinksAsync reports at least
                        // one removed link. Entities with nothing removed leave no LinkDeleted
                        // entry.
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
            
            // The object's own links are saved with an empty live list. They are recorded as
            // LinkDeleted and carry the deletion's correlation id, source and change time.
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
            // The lock is released in finally, so a failure in either phase does not leave the
            // path locked.
            locker?.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds the undeleted object's own links for each name in links. It then re-adds the links
    /// that non-deleted entities held to it through back references. It runs under the same
    /// per-path lock as DeleteLinksAsync.
    /// </summary>
    public async Task RebuildUndeletedLinksAsync(IJobActionContext context, LastStateWriteResult undeletion,
        IEnumerable<string> links,
        EntitySetState setState, IBackupCounters counters)
    {
        var locker = await this.rebuildLocker.LockAsync("rebuild_" + undeletion.OriginalPath);

        try
        {
            foreach (var link in links)
            {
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
                // Linking entities are read in the partition of the reference's left type, because
                // they may be of a different type than the undeleted object.
                var objects = await ReadLastStatesAsync(partition.entityType, linked.Select(item => item.LeftId));

                foreach (var linkedTypeGroup in objects.GroupBy(item => item.GetObjectType()))
                {
                    var linkedState = await this.GetLinkedEntitySetAsync(setState, linkedTypeGroup.Key, false);
                
                    foreach (var item in linkedTypeGroup)
                    {
                        // Linking entities that are still deleted are skipped, so no link to them
                        // is restored.
                        if (item.IsValueSet(Schema.Contracts.Constants.PropName.DeletedDateTime))
                        {
                            continue;
                        }

                        // History is written as LinkUndeleted only when SaveBackwardLinksAsync
                        // returns at least one added link.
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

    /// <summary>
    /// Items in one batch are handled one after another. Parallelism comes only from running
    /// several batches at once.
    /// </summary>
    private async Task BatchLinksAsync(IJobActionContext context, GraphObject[] batch, EntitySetState setState,
        string linkProperty, IBackupCounters counters)
    {
        // The link entity set is allocated before the items of the batch are saved.
        await this.GetOrCreateLinkEntitySetAsync(setState, linkProperty);
        {
            foreach (var item in batch)
            {
                // Cancellation is checked before each item, so a stop request ends the batch at
                // the next item.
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

    /// <summary>
    /// Builds one LinkIds entry per right id, all sharing the left id and one link type id. If the
    /// left id is not a GUID, the result is empty. Right ids that are not GUIDs are dropped: ["x",
    /// a valid GUID] gives one entry.
    /// </summary>
    private LinkIds[] AllocateLinkIds(string leftId, string[] rightIds, EntitySetState leftSetState, EntitySetState rightSetState, 
        string linkProperty)
    {
        if (!Guid.TryParse(leftId, out var parsedLeftId))
        {
            return Array.Empty<LinkIds>();
        }

        var key = $"{leftSetState.PartitionId}_{rightSetState.PartitionId}_{linkProperty}";
        // GetOrAdd calls the factory only on a cache miss. It blocks on the async lookup through
        // AsyncHelper.Run. Under contention the factory may run more than once, but only one value
        // is kept for the key.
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

    /// <summary>
    /// Mirrors AllocateLinkIds for back links: one right id against many left ids. If the right id
    /// is not a GUID, the result is empty, and left ids that are not GUIDs are dropped.
    /// </summary>
    private LinkIds[] AllocateBackLinkIds(string[] leftIds, string rightId, EntitySetState leftSetState, EntitySetState rightSetState,
        string linkProperty)
    {
        if (!Guid.TryParse(rightId, out var parsedRightId))
        {
            return Array.Empty<LinkIds>();
        }

        // This key has the same format as in AllocateLinkIds. Forward and back links for the same
        // partitions and property therefore share one cached type id.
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
}
