/*
 * Works out which object locations a history record targets, and after the record is created it
 * writes any location updates back into the backup snapshot. PreCreateAsync gathers locations from
 * the record's own ObjectLocations change and from the entity, falling back to the location
 * service and then the tenant location. It stores the distinct names and ids on the record.
 * PostCreateAsync asks the location service for updates, groups them by object type, and resolves
 * or creates an entity set for each type before handing the group to a last-state writer.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class ObjectLocationHandler : IRecordHandler
    {
        private readonly ILog logger;
        private readonly ILinkLookupService linkLookupService;
        private readonly IPartitionService partitionService;
        private readonly IObjectLocationService objectLocationService;
        private readonly ICheckpointService checkpointService;
        private readonly IAnnotationLookup annotationLookup;
        private readonly IExecutionContextService contextService;
        /// <summary>
        /// Asked for one instance per update pass, while the counters factory builds a new instance
        /// for each action context.
        /// </summary>
        private readonly IFactory<ILastStateWriter> lastStateWriter;
        private readonly IFactory<IBackupCounters> countersFactory;

        public ObjectLocationHandler
        (
            ILog logger,
            ILinkLookupService linkLookupService,
            IAnnotationLookup annotationLookup,
            IPartitionService partitionService,
            ICheckpointService checkpointService,
            IObjectLocationService objectLocationService,
            IExecutionContextService contextService,
            IFactory<IBackupCounters> countersFactory,
            IFactory<ILastStateWriter> lastStateWriter
        )
        {
            this.logger = logger;
            this.linkLookupService = linkLookupService;
            this.annotationLookup = annotationLookup;
            this.objectLocationService = objectLocationService;
            this.partitionService = partitionService;
            this.checkpointService = checkpointService;
            this.lastStateWriter = lastStateWriter;
            this.contextService = contextService;
            this.countersFactory = countersFactory;
        }

        /// <summary>
        /// Returns null to drop the record, or the same record with its target location names and
        /// ids filled in when any were found.
        /// </summary>
        public async Task<historyRecord?> PreCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
        {
            var locationChange = changes.FirstOrDefault(a => a.Property.IsNameEqual(PropName.ObjectLocations));
            var newChangeLocations = locationChange?.NewValues as IEnumerable<GraphObject>;
            // A locations change whose new value is missing or empty counts as no real change of
            // location.
            if (locationChange is not null &&
                (newChangeLocations is null || !newChangeLocations.Any()))
            {
                // If that empty locations change is the only change, the record has nothing to
                // report and is dropped.
                if (!changes.Any(c => c != locationChange))
                {
                    return null;
                }

                // Other changes remain, so every trace of the locations property is taken out of
                // the record: the modified-property list and its added and removed entries.
                record.modifiedProperties = record.modifiedProperties
                    .Where(a => !a.IsNameEqual(PropName.ObjectLocations))
                    .ToArray();
                record.Remove(HistoryRecordProps.MakeAdded(PropName.ObjectLocations));
                record.Remove(HistoryRecordProps.MakeRemoved(PropName.ObjectLocations));
            }

            // Both the old and the new values of the change are kept as targets, so a record still
            // names a location that the object was just removed from.
            IEnumerable<objectLocation> locations = Enumerable.Empty<objectLocation>();
            if (locationChange is not null)
            {
                var oldChangeLocations = locationChange?.OldValues as IEnumerable<GraphObject>;
                if (oldChangeLocations is not null)
                {
                    locations = locations.Concat(oldChangeLocations.Select(a => a.ToDerivedType<objectLocation>()));
                }

                if (newChangeLocations is not null)
                {
                    locations = locations.Concat(newChangeLocations.Select(a => a.ToDerivedType<objectLocation>()));
                }
            }

            // The entity lookup may fall back to service calls only when the change itself gave no
            // locations.
            objectLocation[]? updateLocations = await GetEntityLocationsAsync(entity, record, !locations.Any());
            if(updateLocations is not null && updateLocations.Any())
            {
                locations = locations.Concat(updateLocations);
            }

            // Old, new and entity locations can overlap, so duplicates are dropped by id. For
            // example, old {A}, new {A, B} and entity {B} give A and B once each.
            locations = locations.DistinctBy(a => a.id).ToArray();
            if (locations?.Any() ?? false)
            {
                record.targetObjectLocations = locations.Select(a => a.objectName).ToArray();
                record.targetObjectLocationIds = locations.Select(a => a.id).ToArray();
                logger.Info("Target locations " + PropName.JoinValues(record.targetObjectLocations) + " Ids: " + PropName.JoinValues(record.targetObjectLocationIds));
            }
            else
            {
                logger.Warn($"Empty target locations {record}");
            }

            return record;
        }

        /// <summary>
        /// Any failure while writing the updates is logged as a warning and not rethrown to the
        /// caller.
        /// </summary>
        public async Task PostCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
        {            
            var objectLocations = await objectLocationService.GetLocationUpdatesAsync(record, entity);
            if (objectLocations is null || !objectLocations.Any())
            {
                return;
            }

            try
            {
                await UpdateEntityLocationsAsync(setState, objectLocations, record);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to update object locations. Update: {record}", ex);
            }
        }

        /// <summary>
        /// Starts from the entity's own ObjectLocations collection. Directory objects return that
        /// collection as it stands, even when it is empty.
        /// </summary>
        private async Task<objectLocation[]?> GetEntityLocationsAsync(GraphObject entity, historyRecord record, bool returnNonEmpty)
        {
            objectLocation[]? result = entity.GetAsGraphCollection<objectLocation>(PropName.ObjectLocations)?.ToArray();
            if (entity.IsDirectoryObject())
            {
                return result;
            }

            objectLocation[]? remote = null;
            // Only when exactly one property changed, and its link is not delta-expandable, are
            // current locations fetched from the service. A non-empty answer replaces the entity's
            // own collection.
            if (record.modifiedProperties.Length == 1)
            {
                var info = linkLookupService.GetLinkInfo(entity.GetObjectType()!, record.modifiedProperties.First());
                if (info is not null && !info.DeltaExpandable)
                {
                    remote = await objectLocationService.GetLocationsAsync(entity);
                    if (remote is not null && remote.Any())
                    {
                        result = remote;
                    }
                }
            }

            // The fallbacks apply only when the caller asked for a non-empty result and nothing
            // has been found yet.
            if ((result is null || !result.Any()) && returnNonEmpty)
            {
                // A fetch that already returned an array is not repeated. A null result, whether
                // from no fetch or from a fetch that returned null, leads to asking the service.
                if(remote is null)
                {
                    result = await objectLocationService.GetLocationsAsync(entity);
                }

                if(result is null || !result.Any())
                {
                    result = await objectLocationService.GetTenantLocationAsync(entity);
                }
            }

            return result;
        }

        private async Task UpdateEntityLocationsAsync(EntitySetState parentSetState, IEnumerable<GraphObject> updates, historyRecord record)
        {
            // Updates with no object type go under the empty key, and that group is skipped by the
            // loop below.
            ILookup<string, GraphObject> typeLookup = updates.ToLookup(a => a.GetObjectType() ?? String.Empty, a => a);
            if (!typeLookup.Any())
            {
                return;
            }

            ILastStateWriter writerInstance = lastStateWriter.GetInstance();
            IBackupCounters? backupCounters = null;
            // Counters exist only when there is an action context. Without one, null counters and
            // an uncancellable token are passed to the writer.
            IActionContext? action = contextService.Get()?.ActionContext;
            if (action is not null)
            {
                backupCounters = countersFactory.CreateInstance(action);
            }

            foreach (IGrouping<string, GraphObject> typeGroup in typeLookup.Where(a => !String.IsNullOrEmpty(a.Key)))
            {
                EntitySetState? setState = await GetEntitySetAsync(parentSetState, typeGroup.Key);
                if (setState is not null)
                {
                    // Each type group is written with the record's correlation id, so the writes
                    // can be matched to this record.
                    await writerInstance.UpdateEntitiesAsync(typeGroup, setState, true, true, true, action?.CancellationToken ?? CancellationToken.None, backupCounters!, record.correlationId);
                }
            }
        }

        /// <summary>
        /// Returns an entity set for the type in this order: one already in the snapshot, the
        /// parent's own set when the partition is the same, or a new set built from the partition's
        /// previous checkpoint. It returns null when there is no partition or no checkpoint.
        /// </summary>
        private async Task<EntitySetState?> GetEntitySetAsync(EntitySetState parentSetState, string objectType)
        {
            EntitySetState? setState = parentSetState.SnapshotState.FindEntitySet(parentSetState.SystemId, objectType);
            if (setState is not null)
            {
                return setState;
            }

            partition? partition = await partitionService.GetPartitionAsync(objectType, true);
            if (partition is null)
            {
                return null;
            }

            // Comparing persistent ids lets a type that shares the parent's partition reuse the
            // parent set, so no second set is added.
            if (parentSetState.Partition!.persistentId == partition.persistentId)
            {
                return parentSetState;
            }

            checkpoint? prevCheckpoint = await checkpointService.FindCheckPointAsync(partition, parentSetState.CheckPoint!.managedSystemId, null);
            if (prevCheckpoint is null)
            {
                return null;
            }

            // Delta is turned off for a set based on an auxiliary checkpoint, whatever the
            // annotation for the type says.
            bool isDieltaEnabled = !prevCheckpoint.auxiliary && annotationLookup.IsDeltaEnabled(objectType);
            return await parentSetState.SnapshotState.AddEntitySetAsync(partition, partition.entityType, prevCheckpoint, isDieltaEnabled, parentSetState);
        }
    }
}
