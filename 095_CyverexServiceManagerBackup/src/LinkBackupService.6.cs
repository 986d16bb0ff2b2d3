/*
 * Reconciles one link property of a backed-up entity against the links already stored for its last
 * state. It loads the stored link target ids, then walks the entity's new links grouped by object
 * type. For each type it resolves the target entities, saves any that have no stored state,
 * creates links to targets not yet linked, and adds back links where the reverse property allows.
 * Stored link ids that fail the cache check are then deleted, together with their reverse links.
 * When anything was added or removed, one LinkChange and its correlated reverse changes are sent
 * to the records collector under a shared correlation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using MoreLinq;

namespace Cyverex.ServiceManager.Backup;

public partial class LinkBackupService : ILinkBackupService
{
    /// <summary>
    /// The counters value is only passed through, to SaveMissingObjectsAsync and
    /// AddLinkChangesAsync.
    /// </summary>
    public async Task ProcessLinkAsync(
        BackupContext context,
        EntitySetState setState,
        GraphObject parent,
        GraphObjectLinksInfo linkPropInfo,
        EntityState entityState,
        int counters
    )
    {
        var links = entityState.GetNewLinks(linkPropInfo.Property);
        var correlatedLinkChanges = new List<CorrelatedLinkChange>();
        var linkObjects = new List<LinkEntity>();
        // Captured once and used for the link query, the back links, the deletion read and the log
        // message.
        var lastStateId = entityState.LastStateId;
        var referenceValues = this.linkService.GetReferences(
            setState.Partition.tableName,
            linkPropInfo.Property
        );
        // Stays empty when there are no references, so every resolved target counts as not yet
        // linked. The creation pass adds to it, and the deletion pass scans it.
        var currentLinkIds = new HashSet<string>();

        if (referenceValues.Any())
        {
            // Only links stored under the entity's last state are read. Each result's RightId is a
            // target id.
            var currentLinks = (
                await this.linkService.QueryLinksAsync(
                    referenceValues,
                    new[] { lastStateId }
                )
            )
                .ToArray();

            currentLinkIds = new HashSet<string>(currentLinks.Select(c => c.RightId));
        }

        var newLinkObjects = new List<GraphObject>();

        // When links is null, the creation pass is skipped and only the deletion pass runs.
        if (links != null)
        {
            // Only entries in the Add state are sent to the external-deletion check.
            var cachedLinks = links.Where(v => v.State == GraphObjectState.Add).ToArray();

            if (cachedLinks.Any())
            {
                var deletedLinks = await this.GetExternalDeletedLinksAsync(
                    setState,
                    parent,
                    linkPropInfo,
                    cachedLinks
                );

                if (deletedLinks.Any())
                {
                    // Dropping these entries before grouping means no links are created for them.
                    links = links
                        .Where(v => !deletedLinks.Contains(v))
                        .ToArray();
                }
            }

            // Links are grouped by ObjectType because each type is resolved against its own linked
            // entity set.
            foreach (var linkSet in links.GroupBy(item => item.ObjectType))
            {
                var linkType = linkSet.Key;
                var originalIds = linkSet
                    .Select(item => item.OriginalId)
                    .Distinct()
                    .ToArray();

                // Called here with true, while the deletion pass calls it with false and checks
                // the result for null.
                var targetSetState = await this.GetLinkedEntitySetAsync(
                    setState,
                    linkType,
                    true
                );

                var targetEntities = await this.GetLinkEntitiesAsync(
                    targetSetState,
                    originalIds,
                    linkType
                );

                // A target with a null LastStateId has no stored state yet and is treated as
                // missing.
                var missingIds = targetEntities
                    .Where(a => a.LastStateId == null)
                    .Select(a => a.OriginalId)
                    .ToArray();

                if (missingIds.Any())
                {
                    this.logger.Info(
                        $"Missing linked entities. Entity: {entityState.OriginalId} Type: {linkSet.Key} Ids: {String.Join(" ,", missingIds)}"
                    );

                    // Only the cached link items whose ids are missing are saved. Each returned
                    // object's properties are copied onto the matching target entity below.
                    var missingObjects = await this.SaveMissingObjectsAsync(
                        context,
                        parent,
                        linkPropInfo,
                        setState,
                        linkSet.Where(cachedItem => missingIds.Contains(cachedItem.OriginalId)),
                        counters
                    );

                    /* Populate props from received data */
                    foreach (var missingObject in missingObjects)
                    {
                        var originalId = missingObject.GetOriginalId();
                        // Matches on IsIdEqual and only among entries that are still missing, so
                        // targets that already have state are never overwritten.
                        var linkObject = targetEntities.FirstOrDefault(
                            a => a.LastStateId == null && a.OriginalId.IsIdEqual(originalId)
                        );

                        linkObject?.SetProps(missingObject);
                    }
                }

                /* don't include deleted links */
                targetEntities = targetEntities
                    .Where(item => item.Deleted == false)
                    .ToArray();

                // Targets that share a LastStateId collapse to one entry in the set.
                var targetIds = new HashSet<string>(
                    targetEntities.Select(item => item.LastStateId)
                );

                var createdIds = Enumerable.Empty<string>();
                // For example, with targetIds {a, b, c} and currentLinkIds {b}, lastStateIds is
                // {a, c}.
                var lastStateIds = targetIds
                    .Where(id => currentLinkIds.Contains(id) == false)
                    .ToArray();

                if (lastStateIds.Any())
                {
                    createdIds = await this.CreateLinksAsync(
                        setState,
                        entityState.LastStateId,
                        targetSetState,
                        lastStateIds,
                        linkPropInfo.Property
                    );

                    // When CreateLinksAsync returns no ids, every requested id is treated as
                    // created, so those targets are still restored below.
                    if (createdIds.Any() == false)
                    {
                        createdIds = lastStateIds;
                    }

                    // Adding the new ids means the deletion pass below also considers them.
                    currentLinkIds.UnionWith(createdIds);
                }

                // Only targets whose link was created in this pass are restored and reported as
                // added. Targets that were already linked are left out.
                var linksToBeRestored = targetEntities.Where(
                    a => createdIds.Contains(a.LastStateId)
                );

                await this.ReadLinkEntityPropsAsync(
                    targetSetState,
                    linksToBeRestored,
                    linkType
                );

                // Targets whose props could not be read are left out of the Added list.
                newLinkObjects.AddRange(
                    linksToBeRestored
                        .Where(a => a.Props != null)
                        .Select(a => a.Props)
                );

                linkObjects.AddRange(targetEntities.Where(a => a.Deleted));

                // Back links are written only when something was restored and HasValidBackLink
                // approves this type.
                if (linksToBeRestored.Any() && HasValidBackLink(linkPropInfo, linkType))
                {
                    // The back links run from each created target id to the parent's last state
                    // id, through the reversed property.
                    var backLinks = AllocateBackLinkIds(
                        createdIds.ToArray(),
                        lastStateId,
                        targetSetState,
                        setState,
                        linkPropInfo.ReversedProperty
                    );

                    await this.CreateLinksNoResultsAsync(backLinks, false);

                    foreach (var linkObject in linksToBeRestored.Where(a => a.Props != null))
                    {
                        // The parent object is fetched again for each restored target and recorded
                        // as the Added side of the reverse change.
                        var added = await parent.GetAsync();

                        correlatedLinkChanges.Add(
                            new CorrelatedLinkChange()
                            {
                                Entity = linkObject.Props,
                                LinkInfo = linkPropInfo,
                                IsReversed = true,
                                Added = new[] { added },
                                SetState = targetSetState
                            }
                        );
                    }
                }
            }
        }

        var newLinks = new List<GraphObject>();

        // Every current link id is checked against the cache, including ids created above. Those
        // that fail become deletion candidates.
        var deletedEntityIds = currentLinkIds
            .Where(s => !StateExtensions.ExistsInCache(s))
            .ToArray();

        if (deletedEntityIds.Any())
        {
            this.logger.Info(
                $"Deleting {deletedEntityIds.Length} links for {setState.Partition.name}:{lastStateId}"
            );

            var parentObject = await parent.GetAsync();

            // The last-state objects of the deleted links are read so they can be grouped by type
            // and reported as Removed.
            var deletedProps = (
                await this.ReadLastStateLinksAsync(
                    setState.Partition.name,
                    lastStateId,
                    parentObject.GetObjectType(),
                    linkPropInfo,
                    deletedEntityIds
                )
            );

            var linksByType = deletedProps.GroupBy(item => item.GetObjectType());

            foreach (var linkSet in linksByType)
            {
                var linkType = linkSet.Key;
                var targetSet = await this.GetLinkedEntitySetAsync(
                    setState,
                    linkType,
                    false
                );

                // Types whose linked entity set cannot be resolved are skipped without deleting
                // anything.
                if (targetSet != null)
                {
                    var deleted = await this.DeleteLinksAsync(
                        setState.Partition.tableName,
                        entityState.LastStateId,
                        targetSet.Partition.tableName,
                        linkSet.Select(item => GraphExtension.GetId(item)).ToArray(),
                        linkPropInfo.Property
                    );

                    // Only ids that DeleteLinksAsync reports as deleted are reported as removed.
                    newLinks.AddRange(linkSet.Where(item => deleted.Contains(item.GetId())));

                    if (deleted.Any() && HasValidBackLink(linkPropInfo, linkType))
                    {
                        // Once any link of this type was deleted, the reverse link is removed for
                        // every object in the group, not only for the deleted ones.
                        foreach (var linkObject in linkSet)
                        {
                            await this.DeleteLinksAsync(
                                targetSet.Partition.tableName,
                                linkObject.GetId(),
                                setState.Partition.tableName,
                                new[] { entityState.LastStateId },
                                linkPropInfo.ReversedProperty
                            );

                            correlatedLinkChanges.Add(
                                new CorrelatedLinkChange()
                                {
                                    Entity = linkObject,
                                    LinkInfo = linkPropInfo,
                                    IsReversed = true,
                                    Removed = new[] { parentObject },
                                    SetState = targetSet
                                }
                            );
                        }
                    }
                }
            }
        }

        // Reversed changes collected above are reported only if the main link list actually gained
        // or lost entries.
        bool linksChanged = newLinks.Any() || newLinkObjects.Any();

        if (linksChanged)
        {
            // A fresh id ties the main change to all of its reverse changes, so the collector can
            // relate them.
            var correlationId = Guid.NewGuid().ToString();

            correlatedLinkChanges.ForEach(item => item.CorrelationId = correlationId);

            var linkChange = new LinkChange()
            {
                Entity = await parent.GetAsync(),
                LinkInfo = linkPropInfo,
                IsReversed = false,
                Added = newLinkObjects,
                Removed = newLinks,
                CorrelationId = correlationId
            };

            await this.recordsCollector.AddLinkChangesAsync(
                linkChange,
                correlatedLinkChanges,
                setState,
                counters
            );
        }
    }
}
