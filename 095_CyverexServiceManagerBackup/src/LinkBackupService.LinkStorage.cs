/*
 * Keeps the stored links between backed-up objects in step with the source, as one part of the
 * link backup service. Link creation and deletion go through the link service, keyed by the
 * partition table names of both sides. A missing link definition is created on demand from the
 * looked-up link property info, and the request is then retried. Linked object types are mapped to
 * entity set states within the parent's snapshot, and new states (partition, checkpoint, delta
 * flag) are allocated when needed. For undeleted objects, live links are read from the source and
 * saved back, and on a first run linked states can be allocated ahead of time.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Models;

#region Using

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.OData.Edm;
using MoreLinq;

using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Backup.Contracts.Exceptions;

using Cyverex.ServiceManager.Schema.Contracts.Extensions;

using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Backup.Models;

#endregion

namespace Cyverex.ServiceManager.Backup
{
    public partial class LinkBackupService : ILinkBackupService
    {
        /// <summary>
        /// Per-object link bookkeeping: the original id, the id of the last stored state, the
        /// latest properties, the deleted flag and the object type.
        /// </summary>
        internal class LinkEntity
        {
            internal string OriginalId { get; set; }

            internal string LastStateId { get; set; }

            internal GraphObject Props { get; private set; }

            internal bool Deleted { get; set; }

            internal string ObjectType { get; set; }

            /// <summary>
            /// Updates the bookkeeping from a new set of properties. The last state id and the
            /// deleted flag always follow the new properties.
            /// </summary>
            internal void SetProps(GraphObject props)
            {
                LastStateId = props.GetId();
                Deleted = props.IsDeletedTimeSet();
                // When the new properties carry no object type, the type already known is kept
                // instead of being cleared.
                ObjectType = props.GetObjectType() ?? ObjectType;
                Props = props;
            }
        }

        /// <summary>
        /// Creates requested links and returns successfully linked entity original ids.
        /// </summary>
        private async Task<IEnumerable<string>> CreateLinksAsync(
            EntitySetState leftSetState, string leftId,
            EntitySetState rightSetState, IEnumerable<string> rightIds, string linkProperty)
        {
            logger.Debug($"Creating links {linkProperty}. "
                + $"Left: {leftId} Right: {rightIds?.Count()}");

            // The empty result is what callers get when the parent id is rejected, so nothing is
            // linked.
            IEnumerable<string> result = Array.Empty<string>();

            // The left id must parse as a Guid. For example, "abc" logs an error and returns an
            // empty result without calling the link service.
            if (string.IsNullOrEmpty(leftId) || !Guid.TryParse(leftId, out var leftParsed))
            {
                logger.Error($"Failed to create link {linkProperty}: invalid parent ID {leftId}");
                return result;
            }

            // Bad child ids are dropped, not fatal. For example, with [validGuid, null, "x"] only
            // validGuid is sent, and the error log lists all three.
            var rightValidated = rightIds.Where(a => a != null && Guid.TryParse(a, out _)).ToArray();
            if (rightValidated.Count() != rightIds.Count())
            {
                logger.Error($"Invalid link ids. Property: {linkProperty}: " 
                    + $"Parent: {leftId} Child ids: {String.Join(", ", rightIds)}");
            }
            
            // Both sides are identified by their partition table names, not by entity type names.
            var linkRequest = new Storage.Contracts.Models.LinkRequest
            {
                LeftId = leftId,
                LeftType = leftSetState.Partition.tableName,
                Relation = linkProperty,
                RightType = rightSetState.Partition.tableName,
                RightIds = rightValidated
            };

            // A MissingRelationException means no definition exists yet for this left table,
            // relation and right table. The definition is created and the request is retried once,
            // and a second failure propagates to the caller.
            try
            {
                result = await linkService.CreateLinksAsync(linkRequest);
            }
            catch (MissingRelationException)
            {
                // CreateLinkDefinitionAsync treats a conflict as success, so the retry still runs
                // when another writer created the definition first.
                await CreateLinkDefinitionAsync(leftSetState.Partition, rightSetState.Partition, linkProperty);
                result = await linkService.CreateLinksAsync(linkRequest);
            }

            return result;
        }

        /// <summary>
        /// Sends a batch of link id pairs in one bulk request. A null or empty batch returns at
        /// once, and the consistency-check switch is passed through unchanged.
        /// </summary>
        private async Task CreateLinksNoResultsAsync(IEnumerable<LinkIds> ids, bool noConsistencyCheck)
        {
            if (ids is null || !ids.Any())
            {
                return;
            }

            logger.Debug($"Creating bulk links: {ids?.Count()}");

            var request = new BulkLinkRequest
            {
                Ids = ids,
                NoConsistencyCheck = noConsistencyCheck
            };
            await linkService.CreateBulkLinksAsync(request);
        }

        /// <summary>
        /// Resolves the numeric id of the definition type for this link, creating the definition
        /// when the lookup finds none.
        /// </summary>
        private async Task<long> GetLinkTypeIdAsync(
            EntitySetState leftSetState, EntitySetState rightSetState, string linkProperty)
        {
            long? linkType = linkService.GetDefinitionType(
                leftSetState.Partition.tableName, linkProperty, rightSetState.Partition.tableName);

            if (linkType != null)
            {
                return linkType.Value;
            }

            // Declared link info is tried first, then derived-type info. If neither is found, or
            // the property is multi-valued, the definition gets the Collection flag. Otherwise it
            // gets None.
            LinkPropInfo linkPropInfo = linkLookupService.GetLinkInfo(leftSetState.Type, linkProperty) ??
                    linkLookupService.GetDerivedLinkInfo(leftSetState.Type, linkProperty);

            // Link definition missing;

            LinkDefinition def = new LinkDefinition
            {
                Flags = linkPropInfo == null || linkPropInfo.MultiValued == true
                    ? LinkFlags.Collection : LinkFlags.None,
                LeftType = leftSetState.Partition.tableName,
                Relation = linkProperty,
                RightType = rightSetState.Partition.tableName,
                UniqueId = Guid.NewGuid(),
                LinkTable = "HistoryLinks"
            };

            // The new definition gets a fresh Guid and is stored in the HistoryLinks table.
            try
            {
                long result = await linkService.CreateDefinitionAsync(def);
                logger.Info($"Link defintion created: {def}");

                return result;
            }
            catch (ConflictException)
            {
                // A conflict means the definition was created concurrently, so the type is looked
                // up again rather than failing.
                logger.Info($"Link defintion already exists: {def}");

                linkType = linkService.GetDefinitionType(
                    leftSetState.Partition.tableName, linkProperty, rightSetState.Partition.tableName);

                if (linkType != null)
                {
                    return linkType.Value;
                }

                // If the definition still cannot be found after the conflict, the original
                // ConflictException is rethrown with its stack intact.
                throw;
            }
        }


        /// <summary>
        /// Removes links from one left object to the given right ids and returns what the link
        /// service reports as deleted.
        /// </summary>
        private async Task<IEnumerable<string>> DeleteLinksAsync(string leftType, string leftId,
            string rightType, IEnumerable<string> rightIds, string linkProperty)
        {
            // With no right ids the link service is not called at all.
            if (!rightIds.Any())
            {
                return Array.Empty<string>();
            }

            var request = new Storage.Contracts.Models.LinkRequest
            {
                LeftId = leftId,
                LeftType = leftType,
                Relation = linkProperty,
                RightType = rightType,
                RightIds = rightIds
            };

            try
            {
                // A MissingRelationException means no definition exists, so no such links can be
                // stored. It is logged as a warning and an empty result is returned.
                return await linkService.DeleteLinkAsync(request);
            }
            catch (MissingRelationException)
            {
                logger.Warn($"Attempting to delete links with missing defs. Prop: {linkProperty} "
                    + $"Left: {leftType} {leftId} Right: {rightType} {string.Join(", ", rightIds)}");
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Nested collections handling. Father - child entities directly set links.
        /// </summary>
        private async Task<EntitySetState> GetLinkedEntitySetAsync(EntitySetState parentSetState,
            string objectType, bool allocate)
        {
            // A set already registered in the snapshot for this system and object type is reused,
            // so repeated calls share one state.
            EntitySetState linkedSetState =
                parentSetState.SnapshotState.FindEntitySet(parentSetState.SystemId, objectType);

            if (linkedSetState is not null)
            {
                return linkedSetState;
            }

            partition linkPartition;

            // allocate creates the partition within this snapshot if it is missing. Without it,
            // only an existing partition is fetched and nothing new is created.
            if (allocate)
            {
                // If linked state is required to be allocated for later storing , it should be created.
                linkPartition = await partitionService.GetOrCreatePartitionAsync(objectType,
                    parentSetState.SnapshotState.Id, true);
            }
            else
            {
                // Just gets the partition. Used for SP collections to work around typed tables. 
                linkPartition = await partitionService.GetPartitionAsync(objectType, true);
            }
            
            // With no partition there is no set either, so callers must handle null.
            if (linkPartition is null)
            {
                return null;
            }

            // If the linked type shares the parent's partition (same persistentId), the parent's
            // state is used and no second checkpoint is made.
            if (parentSetState.Partition.persistentId == linkPartition.persistentId)
            {
                // Parent/sibling cases.
                return parentSetState;
            }

            // Cases of different partition.
            checkpoint linkCheckpoint = await checkpointService.CreateOrUpdateAsync(null,
                parentSetState.CheckPoint.managedSystemId,
                parentSetState.SnapshotState.Id,
                parentSetState.SnapshotState.JobId,
                parentSetState.SnapshotState.CreationTime,
                linkPartition,
                null,
                null,
                true);

            // A checkpoint is created or updated for the other partition with the parent's managed
            // system, snapshot id, job id and creation time. Delta mode is on only when that
            // checkpoint is not auxiliary and the object type is annotated as delta-enabled.
            bool isDeltaEnabled = !linkCheckpoint.auxiliary &&
                annotationLookup.IsDeltaEnabled(objectType);
            
            // The new set is registered in the snapshot with the parent attached, so later lookups
            // for this system and type find it.
            return await parentSetState.SnapshotState.AddEntitySetAsync(
                linkPartition, linkPartition.entityType,
                linkCheckpoint, isDeltaEnabled, parentSetState);
        }

        /// <summary>
        /// Creates the definition for a left/right partition pair. It uses the same
        /// Collection-or-None flag rule as GetLinkTypeIdAsync, and a conflict counts as already
        /// done.
        /// </summary>
        private async Task CreateLinkDefinitionAsync(
                partition leftSide,
                partition rightSide,
                string linkProperty)
        {
            LinkPropInfo linkPropInfo = linkLookupService.GetLinkInfo(leftSide.entityType, linkProperty) ??
                linkLookupService.GetDerivedLinkInfo(leftSide.entityType, linkProperty);

            LinkDefinition def = new LinkDefinition
            {
                Flags = linkPropInfo == null || linkPropInfo.MultiValued == true
                    ? LinkFlags.Collection : LinkFlags.None,
                LeftType = leftSide.tableName,
                Relation = linkProperty,
                RightType = rightSide.tableName,
                UniqueId = Guid.NewGuid(),
                LinkTable = "HistoryLinks"
            };

            try
            {
                await linkService.CreateDefinitionAsync(def);
                logger.Info($"Link defintion created: {def}");
            }
            catch (ConflictException)
            {
                logger.Info($"Link defintion already exists: {def}");
            }
        }

        /// <summary>
        /// Reads the current links of one object straight from the source. The result is null on
        /// any failure, so callers can tell a failed read apart from an empty link list.
        /// </summary>
        private async Task<List<GraphObject>> GetLiveLinksAsync(GraphObject entity, string linkProperty)
        {
            // No checkpointing for now.
            if (entity.IsDirectoryObject())
            {
                // Directory objects get their links through the getLinks action on their original
                // path. Properties are null and the global catalog is not used.
                string actionPath = GraphPath.Build(entity.GetOriginalPath(), "cyverex.graph.getLinks");
                var arguments = new Dictionary<string, object>
                {
                    { "linkProperty", linkProperty },
                    { "properties", null },
                    { "useGlobalCatalog", false }
                };

                try
                {
                    var read = await requestService.ExecuteActionAsync(
                        actionPath, arguments, flow: ExecutionFlow.FromBackup, null) as IEnumerable<GraphObject>;

                    var result = entityAdapter.AdaptEntities(read, false);
                    logger.Info($"Undeleted object link {linkProperty} Count: {result.Count}");

                    return result;
                }
                catch (Exception ex)
                {
                    logger.Warn($"Unable to build undeleted object link {linkProperty}: {ex.Message}");
                    return null;
                }

            }

            // Other objects read the navigation path built from their original path and the link
            // property.
            var reader = readerFactory.CreateReader(
                Provider.Contracts.GraphPath.Build(entity.GetOriginalPath(), linkProperty),
                null,
                null,
                flow: ExecutionFlow.FromBackup);

            try
            {
                var read = await reader.ReadAllAsync();

                var result = entityAdapter.AdaptEntities(read, false);
                logger.Info($"Undeleted object link {linkProperty} Count: {result.Count}");

                return result;
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to build undeleted object link {linkProperty}: {ex.Message}");
                return null;
            }

        }

        /// <summary>
        /// Linked entity set of a link property, allocated when missing; a property with no
        /// element type keeps the parent's set.
        /// </summary>
        private async Task<EntitySetState> GetOrCreateLinkEntitySetAsync(EntitySetState setState, string linkProperty)
        {
            // The element type name comes from the declared link info. It is null when the info or
            // its element type is missing, and then the parent's set is used.
            var elementType = linkLookupService.GetLinkInfo(setState.Type, linkProperty)?.ElementType?.FullTypeName();

            return elementType == null ? setState : await GetLinkedEntitySetAsync(setState, elementType, true);
        }

        /// <summary>
        /// Stores one linked object in its set's last state, reporting changes after a first run.
        /// </summary>
        private Task AddOrUpdateEntityAsync(IJobActionContext context, EntitySetState setState, GraphObject entity, IBackupCounters counters)
        {
            // The single entity is written to the set's last state. Changes are reported only when
            // this is not the set's first run.
            return lastStateWriter.SaveEntitiesAsync(new[] { entity }, setState, true, !setState.FirstRun, counters, context.CancellationToken);
        }

        /// <summary>
        /// Rebuilds one forward link property of an undeleted object from its live links.
        /// </summary>
        private async Task RebuildLinkAsync(IJobActionContext context, EntitySetState setState, string linkProperty,
            LastStateWriteResult undeletion, IBackupCounters counters)
        {
            // The links are taken from the live source, not from the stored history.
            var liveItems = await GetLiveLinksAsync(undeletion.Entity, linkProperty);

            // A failed live read (null) leaves the stored links as they are.
            if (liveItems != null)
            {
                // The saved links carry the undeletion's correlation id, source id and change
                // time, and are recorded as LinkUndeleted history.
                await SaveLinksAsync(context, undeletion.Entity, setState, liveItems, linkProperty, counters,
                    undeletion.CorrelationId, historyRecordKind.LinkUndeleted, undeletion.SourceId, undeletion.ChangeTime);
            }
        }

        /// <summary>
        /// Links parent (left, in setState) to the given objects by linkProperty and returns the
        /// ids of the links actually created.
        /// </summary>
        private async Task<IEnumerable<string>> SaveBackwardLinksAsync(IJobActionContext context, GraphObject parent,
            EntitySetState setState, IEnumerable<GraphObject> linkedItems, string linkProperty, IBackupCounters counters)
        {
            // Created link ids are collected across all type groups into one result.
            var created = new List<string>();

            // Linked items are grouped by object type because each type can belong to its own set
            // and partition. For example, members that are users and groups give two
            // CreateLinksAsync calls.
            foreach (var groupedByType in linkedItems.GroupBy(item => item.GetObjectType()))
            {
                // allocate is true, so the linked type's set is created in this snapshot when it
                // is missing.
                var linkedState = await GetLinkedEntitySetAsync(setState, groupedByType.Key, true);

                created.AddRange(await CreateLinksAsync(setState, parent.GetId(), linkedState,
                    groupedByType.Select(item => item.GetId()).ToArray(), linkProperty));
            }

            return created;
        }

        /// <summary>
        /// Allocates states for linked sets to be used with multiple linked set collections
        /// linked to different sides (polymorphism).
        /// For example memberOf entity is linked to both users and groups.
        /// </summary>
        public async Task AllocateLinkedStateAsync(IJobActionContext context,
            EntitySetState setState,
            string linkProperty)
        {
            // Take snapshot of a job at the beginning of run.
            if (!setState.FirstRun)
            {
                // Only a first run pre-allocates. Later runs create linked states when links are
                // saved.
                return;
            }

            LinkPropInfo linkPropInfo = linkLookupService.GetLinkInfo(setState.Type, linkProperty);

            if (linkPropInfo is null)
            {
                logger.Warn($"Unable to retrieve link info. Type: {setState.Type} Property: {linkProperty}");
                // Without link info there is no element type to allocate, so this returns after a
                // warning.
                return;
            }

            // No need to merge stats in, merge stats will be done when establishing links 

            if (linkPropInfo.Contained || !linkPropInfo.HasDerivedElementTypes)
            {
                // Always pre-allocate contained or proper inherited types.
                logger.Warn($"Pre-allocating linked entity state. Type: {setState.Type} " +
                    $"Property: {linkProperty} Property element type: {linkPropInfo.ElementType}");

                // Only contained properties, or properties whose element type has no derived
                // types, are allocated here. Derived types are resolved per object type when links
                // are saved.
                await GetLinkedEntitySetAsync(setState, linkPropInfo.ElementType?.FullTypeName(), true);
            }
        }
    }
}
