/*
 * Applies the link changes recorded since the last index to the stored links of one link property,
 * for every entity state in a set. For each state that has added or removed links, the targets are
 * grouped by object type and resolved to stored states by their original ids. Forward links are
 * then deleted or created through DeleteLinksAsync and CreateLinksAsync. When the property is not
 * a back link and the group's type is one of its linked types, the reversed links are mirrored and
 * kept as correlated changes on the linked entities. The forward change and its correlated changes
 * share one generated correlation id and are passed to recordsCollector together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Microsoft.Extensions.Options;
using MoreLinq;

namespace Cyverex.ServiceManager.Backup;

public partial class LinkBackupService : ILinkBackupService
{
    /// <summary>
    /// States are processed one at a time, and each storage call is awaited in turn; counters is
    /// only passed on to SaveMissingObjectsAsync and the records collector.
    /// </summary>
    public async Task ReadLinksAsync(
        IJobActionContext context,
        EntitySetState setState,
        LinkPropInfo linkPropInfo,
        IBackupCounters counters)
    {
        // create and delete links based on changes since last index
        foreach (var levelTwoState in setState.EntityStates)
        {
            var newLinks = levelTwoState.GetNewLinks(linkPropInfo.Property);
            var removedLinks = levelTwoState.GetRemovedLinks(linkPropInfo.Property);

            // An empty but non-null collection still goes on, but its grouping loop does nothing
            // and no record is produced.
            if (newLinks == null && removedLinks == null)
                continue;

            // A state with no last stored state is skipped; its entity is loaded later through
            // GetAsync, and only when it is needed.
            var lastLevelTwoState = GetLazyLastState(setState, levelTwoState);
            if (lastLevelTwoState == null)
                continue;

            // These changes on the other side of each link all receive the correlation id assigned
            // at the end.
            var correlatedChanges = new List<CorrelatedLinkChange>();

            var linkedEntitiesDeleted = new List<GraphObject>();

            if (removedLinks is not null)
                foreach (var typeGroup in removedLinks.GroupBy(item => item.ObjectType))
                {
                    // Removed links pass false to GetLinkedEntitySetAsync, while added links pass
                    // true; a null result skips the whole type group.
                    var linkedSetState = await GetLinkedEntitySetAsync(
                        setState,
                        typeGroup.Key,
                        false);
                    if (linkedSetState == null)
                        continue;

                    // Unlike the added-link path, these ids are not deduplicated.
                    var setIds = typeGroup.Select(item => item.OriginalId).ToArray();

                        if (!setIds.Any())
                            continue;

                        // Only targets that already have a stored state can be unlinked, so ids
                        // with no stored state drop out here.
                        var missingStates = await ReadLastStatesByOriginalIdAsync(
                            linkedSetState.Partition.name,
                            setIds,
                            typeGroup.Key);

                        var existingStates = missingStates;

                        // Deletes the rows from this entity's last state id to the found states in
                        // the linked table; only the ids returned as deleted are reported as
                        // removed.
                        var linksDeletedIds =
                            await DeleteLinksAsync(
                                setState.Partition.tableName,
                                levelTwoState.LastStateId,
                                linkedSetState.Partition.tableName,
                                existingStates.Select(item => item.GetId()).ToArray(),
                                linkPropInfo.Property);

                        linkedEntitiesDeleted.AddRange(
                            existingStates.Where(item => linksDeletedIds.Contains(item.GetId())));

                        // The removal is mirrored only when something was deleted, the property is
                        // a forward link, and the group's type is one of the property's linked
                        // types.
                        if (linksDeletedIds.Any()
                            && !linkPropInfo.IsBackLink
                            && linkPropInfo.LinkedTypes.Any(ltx => ltx == typeGroup.Key))
                        {
                            // Loaded once per type group and shared by every correlated change
                            // built in the loop.
                            var lastLevelTwoEntity
                                = await lastLevelTwoState.GetAsync();

                            // Each found state has its reversed-property link to this entity's
                            // last state id deleted, and gets a correlated change that lists this
                            // entity as removed.
                            foreach (var removedLinkState in existingStates)
                            {
                                await DeleteLinksAsync(
                                    linkedSetState.Partition.tableName,
                                    removedLinkState.GetId(),
                                    setState.Partition.tableName,
                                    new[] { levelTwoState.LastStateId },
                                    linkPropInfo.ReversedProperty);

                                var correlated = new CorrelatedLinkChange
                                {
                                    Entity = removedLinkState,
                                    LinkInfo = linkPropInfo,
                                    IsReversed = true,
                                    Removed = new[]
                                    {
                                        lastLevelTwoEntity
                                    },
                                    SetState = linkedSetState
                                };

                                correlatedChanges
                                    .Add(correlated);
                            }
                        }
                    }

                var linkedEntitiesAdded = new List<GraphObject>();

                if (newLinks is not null)
                    foreach (var typeGroup in newLinks.GroupBy(item => item.ObjectType))
                    {
                        var linkedEntitySetState
                            = await GetLinkedEntitySetAsync(
                                setState,
                                typeGroup.Key,
                                true);

                        if (linkedEntitySetState == null)
                            continue;

                        // Duplicates are removed so that each target is looked up and linked once;
                        // for example, ids A, A, B become A, B.
                        var setIds = typeGroup.Select(item => item.OriginalId).Distinct().ToArray();

                        var existingStates = await ReadLastStatesByOriginalIdAsync(
                            linkedEntitySetState.Partition.name,
                            setIds,
                            typeGroup.Key);

                        // Ids are matched by the stored states' original ids. Anything not found
                        // in the stored states is treated as missing and saved from the source
                        // object.
                        var missingIds = setIds.Where(item => !existingStates.Any(a => a.GetOriginalId().IsIdEqual(item)))
                            .ToArray();

                        // Targets with no stored state are logged and then saved from the source
                        // link items, so they can be linked in the same pass.
                        if (missingIds.Any())
                        {
                            logger.Info($"Missing linked entities. Entity: {levelTwoState.OriginalId} Type: {typeGroup.Key} Ids: {string.Join(" ,", missingIds)}");

                            // Only the source items whose original id is missing are passed in;
                            // the states this returns are appended to the found ones below.
                            var missingStates = await SaveMissingObjectsAsync(
                                context,
                                lastLevelTwoState,
                                linkPropInfo,
                                setState,
                                typeGroup.Where(item => missingIds.Any(id => item.OriginalId == id)),
                                counters);

                            existingStates = existingStates.Concat(missingStates).ToArray();
                        }

                        // The result holds only the ids whose link was newly created, so targets
                        // that were already linked are left out of it.
                        var newlyCreatedIds =
                            await CreateLinksAsync(
                                setState,
                                levelTwoState.LastStateId,
                                linkedEntitySetState,
                                existingStates.Select(item => item.GetId()).ToArray(),
                                linkPropInfo.Property);

                        var newlyLinkedStates = existingStates.Where(item => newlyCreatedIds.Contains(item.GetId())).ToArray();
                        linkedEntitiesAdded.AddRange(newlyLinkedStates);

                        // Targets were found but none was newly linked, so the delta only repeated
                        // existing links; this is logged and nothing is added.
                        if (newlyCreatedIds.Any() == false && existingStates.Any())
                        {
                            logger.Info($"Duplicate delta link. Entity: {levelTwoState.OriginalId} Type: {typeGroup.Key}");
                        }

                        // Besides the conditions used for removals, this also needs a reversed
                        // property to be defined before back links are written.
                        if (newlyCreatedIds.Any()
                            && !linkPropInfo.IsBackLink && linkPropInfo
                                .ReversedProperty != null
                            && linkPropInfo.LinkedTypes.Any(
                                ltx => ltx == typeGroup.Key))
                        {
                            var lastLevelTwoEntity = await lastLevelTwoState.GetAsync();

                            // Back links are built only for states whose forward link was newly
                            // created.
                            var reversedLinks = AllocateBackLinkIds(
                                newlyLinkedStates.Select(a => a.GetId())
                                    .ToArray(),
                                levelTwoState.LastStateId,
                                linkedEntitySetState,
                                setState,
                                linkPropInfo.ReversedProperty);

                            // The result is not read, so the back-link writes do not change which
                            // entities are reported.
                            await CreateLinksNoResultsAsync(reversedLinks, false);

                            // Each newly linked state gets a correlated change that lists this
                            // entity as added on its reversed side.
                            foreach (var entity in newlyLinkedStates)
                            {
                                var correlated = new CorrelatedLinkChange
                                {
                                    Entity = entity,
                                    LinkInfo = linkPropInfo,
                                    IsReversed = true,
                                    Added = new[]
                                    {
                                        lastLevelTwoEntity
                                    },
                                    SetState = linkedEntitySetState
                                };

                                correlatedChanges
                                    .Add(correlated);
                            }
                        }
                    }

                // A record is emitted only when at least one target was reported as added or
                // removed for this entity state.
                if (linkedEntitiesDeleted.Any() || linkedEntitiesAdded.Any())
                {
                    // One fresh correlation id per entity state ties the forward change to every
                    // mirrored change collected above.
                    var correlationId = Guid.NewGuid()
                        .ToString();

                    correlatedChanges
                        .ForEach(item => { item.CorrelationId = correlationId; });

                    var linkChange = new LinkChange
                    {
                        Entity = await lastLevelTwoState.GetAsync(),
                        LinkInfo = linkPropInfo,
                        IsReversed = false,
                        Added = linkedEntitiesAdded,
                        Removed = linkedEntitiesDeleted,
                        CorrelationId = correlationId
                    };

                    // The forward change and its correlated changes are handed over together with
                    // the set state and counters.
                    await recordsCollector.AddLinkChangesAsync(
                        linkChange,
                        correlatedChanges,
                        setState,
                        counters);
                }
            }
    }
}
