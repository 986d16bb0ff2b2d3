/*
 * Reads "last state" records, which are stored copies of entities kept in a history partition, for
 * recovery work. Every lookup first asks the history service for the partition path of the object
 * type; an empty path means the type has no history. Each read then goes to the request service
 * with the Recovering execution flow. Reads come in throwing and silent forms. The silent forms
 * return null or an empty result where the throwing forms raise NotFoundException. MatchAsync
 * pairs live entities with their last states by grouping them per partition, so each partition is
 * searched once for all the entities in it. Reads by original id fall back to recreate history
 * when no record is found.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using log4net;
using Microsoft.OData.Edm;
using System.Linq;
using System.Collections.Immutable;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Backup
{
    public class LastStateReader : ILastStateReader
    {
        private readonly ILog logger;
        private readonly IQueryFactory queryFactory;
        private readonly IRequestService requestService;
        private readonly IHistoryService historyService;
        private readonly IRecreateHistoryService recreateHistoryService;

        public LastStateReader(IRequestService requestService, IHistoryService historyService, IQueryFactory queryFactory, IRecreateHistoryService recreateHistoryService, ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.historyService = historyService;
            this.queryFactory = queryFactory;
            this.recreateHistoryService = recreateHistoryService;
        }

        /// <summary>
        /// lastStateId is the record's own key inside the partition, not the live entity's id; a
        /// type with no history partition raises NotFoundException.
        /// </summary>
        public async Task<GraphObject> ReadAsync(string objectType, string lastStateId)
        {
            var partitionPath = await historyService.GetPartitionPathAsync(objectType);
            if (string.IsNullOrEmpty(partitionPath))
                throw new NotFoundException(Errors.Backup_NoObjectHistory, lastStateId);
            return await requestService.GetAsync(GraphPath.Build(partitionPath, lastStateId), null, null, ExecutionFlow.Recovering);
        }

        /// <summary>
        /// Returns null instead of throwing when the type has no history partition; otherwise only
        /// the listed props are requested.
        /// </summary>
        public async Task<GraphObject> TryReadAsync(string objectType, string lastStateId, IEnumerable<string> props)
        {
            var partitionPath = await historyService.GetPartitionPathAsync(objectType);
            if (string.IsNullOrEmpty(partitionPath))
                return null;
            return await requestService.TryGetAsync(GraphPath.Build(partitionPath, lastStateId), props, null, ExecutionFlow.Recovering, true);
        }

        /// <summary>
        /// The path is parsed to get its entity type's full name and last key, which is used as the
        /// original id. This goes through the non-silent overload, so a missing history throws.
        /// </summary>
        public Task<GraphObject> ReadByOriginalPathAsync(string originalPath)
        {
            var filePath = queryFactory.CreatePath(originalPath);
            return ReadByOriginalIdAsync(filePath.EntityType.FullTypeName(), filePath.LastKey, null);
        }

        /// <summary>
        /// Any exception, including one from parsing the path, is logged as a warning and turned
        /// into null.
        /// </summary>
        public async Task<GraphObject> TryReadByOriginalPathAsync(string originalPath, params string[] props)
        {
            try
            {
                var filePath = queryFactory.CreatePath(originalPath);
                return await ReadByOriginalIdAsync(filePath.EntityType.FullTypeName(), filePath.LastKey, props, true);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to read last state by path {originalPath}: {e.Message}");
            }

            return null;
        }

        public Task<GraphObject> ReadByOriginalIdAsync(string objectType, string originalId, IEnumerable<string> props)
        {
            return ReadByOriginalIdAsync(objectType, originalId, props, false);
        }

        /// <summary>
        /// Unlike TryReadByOriginalPathAsync, failures here are swallowed without logging.
        /// </summary>
        public async Task<GraphObject> TryReadByOriginalIdAsync(string objectType, string originalId, IEnumerable<string> props)
        {
            try
            {
                return await ReadByOriginalIdAsync(objectType, originalId, props, true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each live item starts in a pair with a null LastState, and only pairs whose type
        /// resolves to a known partition type get filled in.
        /// </summary>
        public async Task<IEnumerable<EntityPair>> MatchAsync(IEnumerable<GraphObject> liveItems, IEnumerable<string> props)
        {
            if (liveItems?.Any() != true)
                return Enumerable.Empty<EntityPair>();
            var result = liveItems.Select(a => new EntityPair(a, null)).ToList();

            // Each distinct object type is resolved to its partition type once, synchronously
            // through AsyncHelper.Run, and a null type is keyed as the empty string.
            var types = result
                .Select(a => a?.Live?.GetObjectType())
                .Distinct()
                .ToDictionary(a => a ?? string.Empty, _ => AsyncHelper.Run(() => historyService.GetPartitionTypeAsync(_)));

            // Maps a pair to its partition type, or to the empty string when the live object has
            // no type or the type was not resolved. Those pairs are then skipped by the loop.
            string GetType(EntityPair pair)
            {
                var type = pair.Live?.GetObjectType();
                return string.IsNullOrEmpty(type)
                    ? string.Empty
                    : (types.TryGetValue(type, out var a) ? a ?? string.Empty : string.Empty);
            }

            // Grouping by partition type means, for example, that live items of types A, B and A
            // all mapped to partition type P produce one search for the distinct ids of all three.
            foreach (var group in result.GroupBy(GetType))
            {
                if (string.IsNullOrEmpty(group.Key))
                    continue;
                
                var ids = group.Select(a => a.Live.GetId()).Distinct();
                var lastStates = await SearchByOriginalIdsAsync(group?.Key, ids, props);

                foreach (var pair in group)
                {
                    // When no last state has the item's id as its originalId, TryGetValue leaves
                    // lastState null, so the pair keeps a null LastState.
                    lastStates.TryGetValue(pair.Live.GetId(), out var lastState);
                    pair.LastState = lastState;
                }
            }

            return result;
        }

        /// <summary>
        /// Searches the partition by the records' own "id" property.
        /// </summary>
        public Task<IDictionary<string, GraphObject>> SearchAsync(string baseObjectType, IEnumerable<string> lastStateIds, IEnumerable<string> props = null)
        {
            return SearchByIdsAsync(baseObjectType, lastStateIds, "id", props);
        }

        /// <summary>
        /// Searches the partition by the "originalId" property, so the result is keyed by live
        /// entity id.
        /// </summary>
        public Task<IDictionary<string, GraphObject>> SearchByOriginalIdsAsync(string baseObjectType, IEnumerable<string> originalIds, IEnumerable<string> props = null)
        {
            return SearchByIdsAsync(baseObjectType, originalIds, "originalId", props);
        }

        /// <summary>
        /// Returns an empty dictionary when no ids are given or the type has no partition.
        /// Otherwise ids are de-duplicated, searched in parallel, and each result is keyed by its
        /// idProperty value, with a missing value keyed as the empty string.
        /// </summary>
        private async Task<IDictionary<string, GraphObject>> SearchByIdsAsync(string baseObjectType, IEnumerable<string> ids, string idProperty, IEnumerable<string> props = null)
        {
            if (ids?.Any() != true)
                return ImmutableDictionary<string, GraphObject>.Empty;
            var partitionPath = await historyService.GetPartitionPathAsync(baseObjectType);
            if (string.IsNullOrEmpty(partitionPath))
                return ImmutableDictionary<string, GraphObject>.Empty;
            var lastStates = await requestService.ParallelSearchAsync(partitionPath, ids.Distinct(), 300, 3, idProperty, props, ExecutionFlow.Recovering);
            return lastStates.ToDictionary(a => a.Get<string>(idProperty) ?? string.Empty, a => a);
        }

        /// <summary>
        /// Failures are logged at Info level and reported as null, the same result as a type
        /// without history.
        /// </summary>
        public async Task<GraphObject> FindFirstAsync(string objectType, string filter)
        {
            try
            {
                var partitionPath = await historyService.GetPartitionPathAsync(objectType);
                if (string.IsNullOrEmpty(partitionPath))
                    return null;
                return await requestService.SearchFirstAsync(partitionPath, null, new QueryOption[] { new FilterOption(filter) }, ExecutionFlow.Recovering);
            }
            catch (Exception e)
            {
                logger.Info($"Failed to find a last state. Type: {objectType} Filter: {filter}", e);
            }

            return null;
        }

        /// <summary>
        /// Returns an empty array, never null, when the type has no partition or the search fails.
        /// </summary>
        public async Task<IEnumerable<GraphObject>> FindAsync(string objectType, string filter, IEnumerable<string> props = null)
        {
            try
            {
                var partitionPath = await historyService.GetPartitionPathAsync(objectType);
                if (!string.IsNullOrEmpty(partitionPath))
                    return await requestService.SearchAllAsync(partitionPath, props, new QueryOption[] { new FilterOption(filter) }, ExecutionFlow.Recovering);
            }
            catch (Exception e)
            {
                logger.Info($"Failed to find a last states. Type: {objectType} Filter: {filter}", e);
            }

            return Array.Empty<GraphObject>();
        }

        /// <summary>
        /// The silent flag chooses between returning null and throwing NotFoundException, both when
        /// the partition is missing and when no record is found.
        /// </summary>
        private async Task<GraphObject> ReadByOriginalIdAsync(string objectType, string originalId, IEnumerable<string> props, bool silent)
        {
            var partitionPath = await historyService.GetPartitionPathAsync(objectType);
            if (string.IsNullOrEmpty(partitionPath))
            {
                if (!silent)
                    throw new NotFoundException(Errors.Backup_NoObjectHistory, $"'{originalId}' ({objectType})");
                return null;
            }

            // Single quotes in the id are doubled to form a valid OData string literal; for
            // example O'Brien becomes 'O''Brien'.
            var filter = new QueryOption[] { new FilterOption($"originalId eq '{originalId?.Replace("'", "''")}'") };
            var lastState = await requestService.SearchFirstAsync(partitionPath, props, filter, ExecutionFlow.Recovering);
            if (lastState == null)
            {
                // When the entity has no record, recreate history may name the entity it was
                // recreated from. The lookup is then repeated with that entity's type and created
                // id through the public overload, which is non-silent.
                var creationHistory = await recreateHistoryService.QueryAsync(objectType, originalId);
                if (creationHistory != null)
                    return await ReadByOriginalIdAsync(creationHistory.entityType, creationHistory.createdOriginalId, props);
                logger.Info($"No history for object {objectType}:{originalId} was found.");
                if (!silent)
                    throw new NotFoundException(Errors.Backup_NoObjectHistory, $"'{originalId}' ({objectType})");
            }

            // Null here means no record was found in silent mode.
            return lastState;
        }
    }
}
