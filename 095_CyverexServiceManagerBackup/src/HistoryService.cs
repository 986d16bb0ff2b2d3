/*
 * Maps schema entity types to the history partitions that store their versions, and answers
 * questions about them: whether a type has history, its partition path and type, its link
 * relations, and the version-history path of one object. Every lookup goes through
 * FindPartitionAsync. It matches the type, then each base type in turn, against the collection
 * navigation properties of the history root, and asks the partition service for the partition of
 * the matched type. Results, misses included, stay in three concurrent caches until ResetAsync
 * empties them, so later schema or partition changes go unseen until then.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System.Collections.Concurrent;

namespace Cyverex.ServiceManager.Backup
{
    public class HistoryService : IHistoryService, ISchemaCache
    {
        private readonly ILog logger;
        private readonly ILinkService linkService;
        private readonly ISchema schema;
        private readonly IPartitionService partitionService;
        private readonly ICheckpointService checkpointService;
        private readonly IRequestService requestService;
        private readonly IEdmEntityType historyRootType;
        private readonly IEdmEntityType baseEntityType;
        /// <summary>
        /// Requested entity type to the history element type found for it, or null when neither it
        /// nor any base type matches.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmEntityType, IEdmEntityType> historyTypes = new();
        /// <summary>
        /// Requested entity type to its "history/{partition name}" path. A null value records that
        /// no partition exists.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmEntityType, string> partPaths = new();
        /// <summary>
        /// Requested entity type to its partition. A null value is a cached miss, so the partition
        /// service is not asked again before a reset.
        /// </summary>
        private readonly ConcurrentDictionary<IEdmEntityType, partition> partitions = new();
        public HistoryService(ISchema schema, IPartitionService partitionService, ICheckpointService checkpointService, ILinkService linkService, IRequestService requestService, ILog logger)
        {
            this.logger = logger;
            this.schema = schema;
            this.partitionService = partitionService;
            this.linkService = linkService;
            this.requestService = requestService;
            this.checkpointService = checkpointService;
            // Both fixed types are resolved once here. The history-type search scans the root's
            // navigation properties, and link filtering compares declaring types against the base
            // entity type.
            historyRootType = schema.GetEntityType("cyverex.graph.historyRoot");
            baseEntityType = schema.GetEntityType("cyverex.graph.entity");
        }

        public async Task<string> GetHistoryPathAsync(IRequestPath objectPath)
        {
            var partition = await FindPartitionAsync(objectPath.EntityType);
            if (partition is null)
                return null;

            // Doubles single quotes so the key fits inside an OData string literal, e.g. O'Brien
            // becomes O''Brien. A null key stays null and produces an empty literal.
            var originalId = objectPath.LastKey?.Replace("'", "''");
            // Only the id is selected, and the first history record whose originalId matches the
            // object's last key is taken.
            var historyEntity = await requestService.SearchFirstAsync(GraphPath.Build("history", partition.name), new[] { "id" }, 
                new[] { new FilterOption($"originalId eq '{originalId}'") });
            if (historyEntity is null)
                return null;

            // For partition "devices" and history id "42" this builds the path of segments
            // history, devices, 42, versionHistory.
            return GraphPath.Build("history", partition.name, historyEntity.GetId(), "versionHistory");
        }

        public Task<EntityHistoryInfo> GetEntityInfoAsync(IEdmEntityType entityType)
        {
            return GetEntityHistoryInfoAsync(entityType, false);
        }

        public async Task<bool> HasHistoryAsync(IEdmEntityType edmEntityType)
        {
            if (edmEntityType is null)
                return false;

            var foundInfo = await FindPartitionAsync(edmEntityType);

            return foundInfo is not null;
        }

        public Task<bool> HasHistoryAsync(string edmEntityType)
        {
            return HasHistoryAsync(schema.GetEntityType(edmEntityType));
        }

        public async Task<string> GetPartitionTypeAsync(string entityType)
        {
            var edmType = schema.GetEntityType(entityType);
            var foundInfo = await FindPartitionAsync(edmType);
            // Returns the partition's own entity type name. This can be a base type of the
            // requested one when the match was made through inheritance.
            return foundInfo?.entityType;
        }

        /// <summary>
        /// Gets the partition path of the entity type.
        /// </summary>
        /// <param name="entityType">The short name of the entity type.</param>
        /// <returns>Returns the partition path of the given partition entity type.</returns>
        public Task<string> GetPartitionPathAsync(string entityType)
        {
            return GetPartitionPathAsync(schema.GetEntityType(entityType));
        }

        /// <summary>
        /// Gets the partition path of the entity type.
        /// </summary>
        /// <param name="edmEntityType">The edm entity type.</param>
        /// <returns>Returns the partition path of the given partition entity type.</returns>
        public async Task<string> GetPartitionPathAsync(IEdmEntityType edmEntityType)
        {
            if (edmEntityType is null)
                return null;

            // Both hits and misses are stored, so an entity type without history returns null from
            // the cache on later calls.
            if (!partPaths.TryGetValue(edmEntityType, out var path))
            {
                var foundInfo = await FindPartitionAsync(edmEntityType);
                path = string.IsNullOrEmpty(foundInfo?.name) ? null : GraphPath.Build("history", foundInfo.name);
                partPaths.TryAdd(edmEntityType, path);
            }

            return path;
        }

        public Task<EntityHistoryInfo> GetEntityInfoAsync(string entityType)
        {
            return GetEntityInfoAsync(schema.GetEntityType(entityType));
        }

        public async Task<IEnumerable<EntityHistoryInfo>> GetEntityInfosAsync()
        {
            var result = new List<EntityHistoryInfo>();
            // Each partition is turned back into its entity type. Partitions whose type the schema
            // no longer knows are skipped.
            var partitions = await partitionService.QueryPartitionsAsync();
            foreach(var item in partitions)
            {
                var entityType = schema.GetEntityType(item.entityType);
                if (entityType is null)
                    continue;

                // noThrow is true, so a type without a resolvable partition is left out instead of
                // failing the whole listing.
                var info = await GetEntityHistoryInfoAsync(entityType, true);
                if (info != null)
                {
                    result.Add(info);
                }
            }
            return result;
        }

        /// <summary>
        /// Gets all collected systems
        /// </summary>
        /// <returns>A distinct list of System Ids.</returns>
        public async Task<IEnumerable<string>> GetCollectedSystemsAsync()
        {
            var allCheckpoints = await checkpointService.QueryAsync();
            // A system counts as collected when every one of its checkpoints has completed, or any
            // of them has a previous snapshot. For example, one completed and one pending
            // checkpoint with no previous snapshot excludes the system.
            var systemIds = allCheckpoints
                .GroupBy(item => item.managedSystemId)
                .Where(p => p.All(item => item.lastCompletionDateTime != null) || p.Any(item => item.prevSnapshotDateTime != null))
                .Select(item => item.Key)
                .ToArray();

            return systemIds;
        }

        public Task ResetAsync()
        {
            historyTypes.Clear();
            partPaths.Clear();
            partitions.Clear();
            return Task.CompletedTask;
        }

        private async Task<EntityHistoryInfo> GetEntityHistoryInfoAsync(IEdmEntityType entityType, bool noThrow)
        {
            var foundInfo = await FindPartitionAsync(entityType);
            if (foundInfo is null)
            {
                logger.Info($"No history for object type {entityType} was found.");
                if (noThrow)
                {
                    return null;
                }

                // Reached only through GetEntityInfoAsync. The type name in the error is null-safe
                // for a null type.
                throw new NotFoundException(Errors.Backup_NoTypeHistory, entityType?.FullTypeName());
            }

            bool isBaseProperty(string name)
            {
                var prop = schema.GetProperty(entityType, name);
                // True only for properties declared on the base entity type itself, so relations
                // every entity shares are left out of the link list.
                var result = prop?.DeclaringType == baseEntityType;
                return result;
            }

            // References are keyed by the partition's table name, so a subtype sharing a base
            // type's partition gets that partition's relations.
            var references = linkService.GetReferences(foundInfo.tableName);
            var names = references
                .Select(item => item.Relation)
                .Where(item => !isBaseProperty(item))
                .Distinct()
                .ToArray();

            // EntityType is the partition's type, which can differ from the requested type when
            // matched via a base type.
            var entity = schema.GetEntityType(foundInfo.entityType);
            return new EntityHistoryInfo
            {
                Partition = foundInfo,
                Links = names,
                EntityType = entity
            };
        }

        public async Task<IEnumerable<string>> GetNavigationPropsAsync(IEdmEntityType edmEntityType)
        {
            var foundInfo = await FindPartitionAsync(edmEntityType);
            if (foundInfo is null)
                return Array.Empty<string>();

            var references = linkService.GetReferences(foundInfo.tableName);

            // ensure that the navigation props are existing!
            var names = references
                .Select(item => item.Relation)
                .Where(item => schema.GetNavigationProperty(edmEntityType, item) is not null)
                .Distinct();

            return names;
        }

        private async Task<partition> FindPartitionAsync(IEdmEntityType type)
        {
            if (type is null)
                return null;

            // Not atomic: concurrent first calls may each query the partition service, and the
            // first TryAdd wins.
            if (!partitions.TryGetValue(type, out var result))
            {
                var history = FindHistoryEntityType(type);
                // The second argument passed to GetPartitionAsync is true.
                result = history is not null ? await partitionService.GetPartitionAsync(history.FullTypeName(), true) : null;
                partitions.TryAdd(type, result);
            }

            return result;
        }

        private IEdmEntityType FindHistoryEntityType(IEdmEntityType type)
        {
            IEdmEntityType findHistoryType(IEdmEntityType entityType)
            {
                // A history root property matches only when it is a collection whose element type
                // is exactly this entity type.
                var prop = schema.GetNavigationProps(historyRootType).FirstOrDefault(item => item.Type.IsCollection() && item.Type.Definition.AsElementType() == entityType);
                var histType = prop?.Type.Definition.AsElementType();

                // try base type
                if (histType is null && entityType.BaseType is IEdmEntityType baseType)
                {
                    return findHistoryType(baseType);
                }

                return histType as IEdmEntityType;
            }

            if (type is null)
                return null;

            // The result is stored under the originally requested type, so later calls skip the
            // base-type walk.
            var historyType = historyTypes.GetOrAdd(type, findHistoryType(type));

            return historyType;
        }
    }
}
