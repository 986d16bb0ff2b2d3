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

public partial class LinkBackupService
{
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
