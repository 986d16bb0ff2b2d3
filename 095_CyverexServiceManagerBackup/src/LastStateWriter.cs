/*
 * Persists backed-up entities as last-state records for one managed system and object type, and
 * decides for each entity whether to create, update or leave it alone. The public write methods
 * take the per-type lock from the backup locker and then call StoreEntitiesAsync with different
 * create, update and skip flags. StoreEntitiesAsync first builds write results and settles
 * entities already known through a hash match. It then reads stored last states by originalId,
 * with hybrid matching for some sets, classifies the rest through the handlers and the comparator,
 * and writes creations and updates. Other methods bind a last state to a live object, patch one,
 * or mark one deleted, and keep the hash cache consistent with what was written.
 */
#nullable enable


namespace Cyverex.ServiceManager.Backup;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::Cyverex.ServiceManager.Backup.Cache;
using global::Cyverex.ServiceManager.Backup.Contracts;
using global::Cyverex.ServiceManager.Backup.Contracts.Models;
using global::Cyverex.ServiceManager.Backup.Contracts.Services;
using global::Cyverex.ServiceManager.Backup.Extensions;
using global::Cyverex.ServiceManager.Backup.Models;
using global::Cyverex.ServiceManager.Common.Contracts.Dependency;
using global::Cyverex.ServiceManager.Common.Contracts.Exceptions;
using global::Cyverex.ServiceManager.Provider.Contracts;
using global::Cyverex.ServiceManager.Provider.Contracts.Query;
using global::Cyverex.ServiceManager.Provider.Contracts.Reader;
using global::Cyverex.ServiceManager.Provider.Contracts.Requests;
using global::Cyverex.ServiceManager.Schema.Contracts;
using global::Cyverex.ServiceManager.Schema.Contracts.Extensions;
using global::Cyverex.ServiceManager.Schema.Contracts.Models;
using global::Cyverex.ServiceManager.Schema.Contracts.Models.History;
using global::Cyverex.ServiceManager.Storage.Contracts;
using global::Cyverex.ServiceManager.Storage.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;
using MoreLinq;

/// <summary>
/// All public methods except BindEntityNoLockAsync take the lock for the entity set's system and
/// type before touching storage. Apart from the injected services, the only state is the mandatory
/// property set built in the constructor.
/// </summary>
public class LastStateWriter : ILastStateWriter
{
    private readonly ILog logger;
    private readonly IBackupGraphComparatorInternal comparator;
    private readonly IDynamicRepository repository;
    private readonly IChunkReader chunkReader;
    private readonly IEntityAdapter entityAdapter;
    private readonly IRecordsCollector recordsCollector;
    private readonly IRequestService requestService;
    private readonly IHybridService hybridService;
    private readonly IRecreateHistoryService recreateHistoryService;
    private readonly IBackupLocker locker;
    private readonly IDatabaseHealth databaseHealth;
    private readonly IHashService hashService;
    /// <summary>
    /// Materialized once from the factory, so every store call runs the same handler instances in
    /// the same order for PreCheckAsync and PreCreateAsync.
    /// </summary>
    private readonly ILastStateHandler[] handlers;
    private readonly IAnnotationLookup annotationLookup;
    /// <summary>
    /// Structural properties of the base graph entity type, minus persistentId, objectPath,
    /// displayType and builtIn. They are added to every non-null partial selection so that reads
    /// and comparisons always include them.
    /// </summary>
    private readonly HashSet<string> mandatoryLastStateProps;

    public LastStateWriter(
        IEntityAdapter entityAdapter,
        IDynamicRepository repository,
        IBackupGraphComparatorInternal comparator,
        IRequestService requestService,
        IChunkReader chunkReader,
        IHybridService hybridService,
        IRecordsCollector recordsCollector,
        IRecreateHistoryService recreateHistoryService,
        IBackupLocker locker,
        IDatabaseHealth databaseHealth,
        IFactory<ILastStateHandler> handlers,
        IHashService hashService,
        IAnnotationLookup annotationLookup,
        ISchema schema,
        ILog logger)
    {
        this.logger = logger;
        this.repository = repository;
        this.comparator = comparator;
        this.chunkReader = chunkReader;
        this.entityAdapter = entityAdapter;
        this.recordsCollector = recordsCollector;
        this.requestService = requestService;
        this.recreateHistoryService = recreateHistoryService;
        this.locker = locker;
        // ToArray evaluates the factory here rather than on each enumeration.
        this.handlers = handlers.GetInstances().ToArray();
        this.hybridService = hybridService;
        this.databaseHealth = databaseHealth;
        this.hashService = hashService;
        this.annotationLookup = annotationLookup;

        // The schema is consulted only at construction, so this set stays fixed for the writer's
        // lifetime.
        this.mandatoryLastStateProps = GetMandatoryLastStateProps(schema);
    }

    /// <summary>
    /// Full save: new entities may be created and known ones updated, and entities whose stored
    /// state is deleted are still compared rather than skipped.
    /// </summary>
    public async Task<IEnumerable<LastStateWriteResult>> SaveEntitiesAsync(
        IEnumerable<GraphObject> entities,
        EntitySetState state,
        bool incremental,
        bool reportChanges,
        IBackupCounters? counters,
        CancellationToken token)
    {
        // The lock spans the whole read, compare and write cycle, so no other locked writer for
        // the same system and type can write between the read of stored last states and the writes
        // based on it.
        using (await LockAsync(state.SystemId, state.Type, token))
        {
            return await StoreEntitiesAsync(
                entities,
                state,
                incremental,
                updateAllowed: true,
                creationAllowed: true,
                skipDeleted: false,
                reportChanges,
                counters);
        }
    }

    /// <summary>
    /// Update-only save: an entity without a stored last state ends up Intact instead of being
    /// created. A non-null correlationId is shared by every result, instead of a fresh one per
    /// entity.
    /// </summary>
    public async Task<IEnumerable<LastStateWriteResult>> UpdateEntitiesAsync(
        IEnumerable<GraphObject> entities,
        EntitySetState state,
        bool incremental,
        bool reportChanges,
        bool skipDeleted,
        CancellationToken token,
        IBackupCounters? counters,
        string? correlationId)
    {
        using (await LockAsync(state.SystemId, state.Type, token))
        {
            return await StoreEntitiesAsync(
                entities,
                state,
                incremental,
                updateAllowed: true,
                creationAllowed: false,
                skipDeleted,
                reportChanges,
                counters,
                correlationId);
        }
    }

    /// <summary>
    /// Always incremental and update-only, and it leaves entities whose stored last state is
    /// already deleted as Intact.
    /// </summary>
    public async Task<IEnumerable<LastStateWriteResult>> SupplementaryUpdateAsync(
        IEnumerable<GraphObject> entities,
        EntitySetState state,
        bool reportChanges,
        CancellationToken token,
        IBackupCounters? counters = null)
    {
        using (await LockAsync(state.SystemId, state.Type, token))
        {
            return await StoreEntitiesAsync(
                entities,
                state,
                incremental: true,
                updateAllowed: true,
                creationAllowed: false,
                skipDeleted: true,
                reportChanges,
                counters);
        }
    }

    /// <summary>
    /// Create-only save: entities that already have a stored last state get its id and are marked
    /// unchanged, without any comparison.
    /// </summary>
    public async Task<IEnumerable<LastStateWriteResult>> EnsureCreatedAsync(
        IEnumerable<GraphObject> entities,
        EntitySetState state,
        bool reportChanges,
        IBackupCounters? counters,
        CancellationToken token)
    {
        using (await LockAsync(state.SystemId, state.Type, token))
        {
            return await StoreEntitiesAsync(
                entities,
                state,
                incremental: false,
                updateAllowed: false,
                creationAllowed: true,
                skipDeleted: false,
                reportChanges,
                counters);
        }
    }

    /// <summary>
    /// Returns the locker's handle, and disposing it releases the lock. Callers can hold it
    /// themselves around BindEntityNoLockAsync or other work.
    /// </summary>
    public async Task<IDisposable> LockAsync(string system, string objectType, CancellationToken token)
    {
        return await this.locker.LockLastStateAsync(system, objectType, token);
    }

    /// <summary>
    /// Binds last state database entity to an original cloud live object.
    /// </summary>
    /// <param name="lastState">Local last state last state.</param>
    /// <param name="originalId">Original id.</param>
    /// <param name="originalPath">Original path.</param>
    /// <param name="token">Cancel token.</param>
    /// <returns><see cref="GraphObject"/> of bound last state.</returns>
    public async Task<GraphObject?> BindEntityAsync(
        GraphObject lastState,
        string originalId,
        string originalPath,
        CancellationToken token)
    {
        // The lock key comes from the last state's own managed system id and object type, because
        // no entity set state is passed here.
        using (await LockAsync(lastState.GetManagedSystemId(), lastState.GetObjectType(), token))
        {
            return await BindEntityAsync(lastState, originalId, originalPath);
        }
    }

    /// <summary>
    /// Gives the same result as the locked overload, including the fallback clone when the binding
    /// write fails.
    /// </summary>
    public async Task<GraphObject?> BindEntityNoLockAsync(
        GraphObject lastState,
        string originalId,
        string originalPath)
    {
        // The caller already owns the lock.
        return await BindEntityAsync(lastState, originalId, originalPath);
    }

    /// <summary>
    /// Applies the patch to the item path formed from the set's storage path and the last state id,
    /// and waits for no response body.
    /// </summary>
    public async Task UpdateAsync(
        GraphObject patch,
        string lastStateId,
        EntitySetState setState,
        CancellationToken token)
    {
        using (await LockAsync(setState.SystemId, setState.Type, token))
        {
            // The path joins the set's storage path with the id, unlike MarkDeletedAsync, which
            // reads through the history partition path.
            string updatedItemPath = GraphPath.Build(setState.StoragePath, lastStateId);
            await this.requestService.UpdateNoResponseAsync(updatedItemPath, patch);
        }
    }

    /// <summary>
    /// Marks one stored last state as deleted at the snapshot creation time, unless it is already
    /// deleted or was recreated after that snapshot. On success it records a deletion and returns
    /// the result as Modified.
    /// </summary>
    public async Task<LastStateWriteResult> MarkDeletedAsync(
        string lastStateId,
        EntitySetState setState,
        IBackupCounters? counters,
        CancellationToken token)
    {
        using (await LockAsync(setState.SystemId, setState.Type, token))
        {
            // The item is read and patched under the history root and the partition name, with the
            // last state id as the final segment.
            string deletedItemPath = GraphPath.Build("history", setState.Partition.name, lastStateId);
            var lastState = await this.requestService.GetAsync(deletedItemPath);
            // Entity and Previous start as the same object and the kind starts as Intact, so both
            // early returns report no change.
            var writeResult = new LastStateWriteResult
            {
                Kind = LastStateUpdateKind.Intact,
                CorrelationId = Guid.NewGuid().ToString(),
                Entity = lastState,
                Previous = lastState
            };

            // Check if the item is already marked as deleted
            if (writeResult.Entity.IsDeletedTimeSet())
            {
                this.logger.Warn($"The object is already marked as deleted: {lastState}");
                return writeResult;
            }

            creationHistoryItem? lastCreateRequest =
                await this.recreateHistoryService.QueryLastCreatedAsync(
                    lastState.GetObjectType(), lastStateId);

            // The comparison is strict. For example, with a last recreate at 10:05 and a snapshot
            // created at 10:00, the object is not marked deleted. If both times are 10:00,
            // execution falls through to the deletion.
            if (lastCreateRequest != null
                && lastCreateRequest.createdDateTime > setState.SnapshotState.CreationTime)
            {
                this.logger.Info($"The object was already recreated. " +
                    $"Last recreate: {lastCreateRequest.createdDateTime} Backup time: {setState.SnapshotState.CreationTime} Object: {writeResult.Entity}");
                return writeResult;
            }

            this.logger.Warn($"Marking object as deleted: {lastState}");
            // The kind becomes Modified before the patch is written, so a failing update throws
            // out of this method after the kind has already changed on this local result.
            writeResult.Kind = LastStateUpdateKind.Modified;

            var deletionPatch = new GraphObject();
            // deletedDateTime and snapshotDateTime get the same snapshot creation time, wrapped as
            // a DateTimeOffset.
            deletionPatch.Set(
                "deletedDateTime",
                new DateTimeOffset(setState.SnapshotState.CreationTime));

            deletionPatch.Set(
                "snapshotDateTime",
                new DateTimeOffset(setState.SnapshotState.CreationTime));

            // Entity is then replaced by a clone merged with the patch, so Previous keeps the
            // pre-deletion state and the deletion record sees both versions.
            await this.requestService.UpdateAsync(deletedItemPath, deletionPatch, true, ExecutionFlow.Direct);
            writeResult.Entity = lastState.Clone();
            writeResult.Entity.Merge(deletionPatch);

            // Dropping the entity from the hash cache stops a later unchanged hash from settling
            // this entity as Intact without reading its stored state.
            this.hashService.RemoveEntity(writeResult.Entity);
            await this.recordsCollector.AddDeletionAsync(writeResult, setState, counters);

            return writeResult;
        }
    }

    /// <summary>
    /// Writes originalId and originalObjectPath onto the stored last state, rereads it and evicts
    /// it from the hash cache. If anything throws, it logs and returns a clone of the input with
    /// the two properties set, so the result is never null even when storage was not updated.
    /// </summary>
    private async Task<GraphObject> BindEntityAsync(
        GraphObject lastState,
        string originalId,
        string originalPath)
    {
        try
        {
            this.logger.Info($"Binding last state {lastState} to the live object {originalPath}");

            // Prepare an update to the creation history
            await UpdateCreationHistoryAsync(lastState, originalId);

            var patch = new GraphObject();
            patch.Set("originalId", originalId);
            patch.Set("originalObjectPath", originalPath);

            await this.requestService.UpdateAsync(lastState.GetObjectPath(), patch);
            // The reread returns the stored version rather than the local object merged with the
            // patch.
            var boundEntity = await this.requestService.GetAsync(lastState.GetObjectPath());

            // Make sure that we don't have a modified reference value in cache
            this.hashService.RemoveEntity(boundEntity);
            return boundEntity;
        }
        catch (ConflictException)
        {
            // Conflicts and other errors fall through to the same fallback below; they differ only
            // in the warning logged.
            this.logger.Warn("There's another last state bound to the object " + originalPath);
        }
        catch (Exception)
        {
            this.logger.Warn(
                $"Unable to bind another last state {lastState} bound to the object {originalPath}");
        }

        // Returns explicitly added original properties
        var clone = lastState.Clone();
        clone.Set("originalId", originalId);
        clone.Set("originalObjectPath", originalPath);

        return clone;
    }

    /// <summary>
    /// The flags select the mode. creationAllowed lets unknown entities be created, updateAllowed
    /// lets known ones be compared and rewritten, skipDeleted leaves entities with a deleted stored
    /// state alone, and reportChanges produces change records. A kind of None means the entity is
    /// still undecided; any other kind was settled earlier and is passed through.
    /// </summary>
    private async Task<IEnumerable<LastStateWriteResult>> StoreEntitiesAsync(
        IEnumerable<GraphObject> entities,
        EntitySetState entitySetState,
        bool incremental,
        bool updateAllowed,
        bool creationAllowed,
        bool skipDeleted,
        bool reportChanges,
        IBackupCounters? counters = null,
        string? correlationId = null)
    {
        // Collect things to write to store
        IEnumerable<LastStateWriteResult> saveResults = PrepareWriteResults(
            entities,
            entitySetState,
            correlationId);

        // An input that is empty, or has no entity with an original id, returns at once: nothing
        // is read and the counters are not called.
        if (!saveResults.Any())
        {
            return saveResults;
        }

        // Null means entities are read and compared in full. A set means only these property names
        // are read from storage.
        HashSet<string>? selection = GetLastStatePropSelection(
            saveResults,
            entitySetState,
            incremental);

        // A non-null selection always includes the mandatory properties, so it is empty only when
        // the schema yields none and no selected property appears.
        bool partialUpdate = selection?.Any() ?? false;

        // This is set of pairs (source => candidate)
        IEnumerable<EntityPair> snapshotItems = await ReadSnapshotEntitiesAsync(
            entitySetState,
            saveResults,
            selection);

        foreach (LastStateWriteResult entityResult in saveResults)
        {
            if (entityResult.Kind != LastStateUpdateKind.None)
            {
                if (this.logger.IsDebugEnabled)
                {
                    this.logger.Debug($"Entity is already saved: {entityResult.Entity}");
                }

                continue;
            }

            // Pairs are matched by reference to the live entity object. A pair whose live object
            // was swapped during hybrid matching is found through its new live entity.
            entityResult.Previous = snapshotItems.FirstOrDefault(s => ReferenceEquals(s.Live, entityResult.Entity))?.LastState;

            // Only supplementary updates and callers that pass skipDeleted reach this branch, and
            // it touches neither storage nor the hash cache.
            if (skipDeleted && entityResult.Previous?.IsDeletedTimeSet() == true)
            {
                entityResult.Kind = LastStateUpdateKind.Intact;
                continue;
            }

            // Every handler's PreCheckAsync runs in order before the create or update decision,
            // for both new and known entities.
            await PreCheckAsync(entityResult, entitySetState);

            // No stored state was found. With creation allowed, a short entity becomes PreCreated
            // and a full one Created; otherwise it stays Intact. For example, a full entity in
            // EnsureCreatedAsync becomes Created, while in UpdateEntitiesAsync it becomes Intact.
            if (entityResult.Previous == null)
            {
                // Object hasn't been discovered in this backup.
                entityResult.Kind = creationAllowed ? entityAdapter.IsShortEntity(entityResult.Entity)
                    ? LastStateUpdateKind.PreCreated
                    : LastStateUpdateKind.Created : LastStateUpdateKind.Intact;

                continue;
            }

            // The id comes from the stored row and replaces any id taken earlier from the set
            // state.
            entityResult.LastStateId = entityResult.Previous.GetId();

            // Reached only from EnsureCreatedAsync, which knows the entity exists and skips
            // comparison.
            if (!updateAllowed)
            {
                MarkUnchanged(entityResult, entitySetState);
                continue;
            }

            // Object's been discovered in the current backup
            // We have to compare with the past last state.
            // Then we make decision if to create a new last state
            // or simply link with the existing
            bool isDeleted = entityResult.Entity!.IsDeletedTimeSet();

            // A detected difference becomes either Modified or PostCreated, and both go to the
            // update path.
            if (this.comparator.CheckChanges(entityResult, selection, incremental, isDeleted))
            {
                // Object was modified compared to the past state.
                // This means that post commit operations are mandatory
                if ((!creationAllowed && partialUpdate)
                    || !entityAdapter.IsShortEntity(entityResult.Previous)
                    || entityResult.Previous.IsValueSet("deletedDateTime")
                    || entityResult.Entity!.IsValueSet("deletedDateTime"))
                {
                    entityResult.Kind = LastStateUpdateKind.Modified;
                }
                else
                {
                    entityResult.Kind = LastStateUpdateKind.PostCreated;
                }
            }
            else
            {
                MarkUnchanged(entityResult, entitySetState);
                // HashCheck is only set when the set uses hashing, so without hashing nothing is
                // cached for unchanged entities.
                if (entityResult.HashCheck == null)
                {
                    continue;
                }

                this.hashService.KeepEntity(entityResult.Entity, entityResult.HashCheck);
                continue;
            }

            // MergeEntity runs only for changed entities in incremental runs, after the kind is
            // chosen and before creations and updates are prepared.
            if (incremental)
            {
                entityResult.MergeEntity();
            }
        }

        // Creations pass through every handler's PreCreateAsync, and any item a handler turns
        // Intact is dropped here.
        IEnumerable<LastStateWriteResult> createdItems = await PrepareCreationsAsync(saveResults, entitySetState);
        IEnumerable<LastStateWriteResult> updatedItems = await PrepareUpdateResultsAsync(saveResults, entitySetState);

        // The collection threshold is checked only when at least one creation or update is about
        // to be written.
        if (createdItems.Any() || updatedItems.Any())
        {
            await databaseHealth.CheckCollectionThresholdAsync(force: false);
        }

        if (createdItems.Any())
        {
            await CreateLastStatesAsync(createdItems, entitySetState);

            if (reportChanges)
            {
                // Hard-deleted creations are still stored but produce no change records.
                IEnumerable<LastStateWriteResult> reportableCreations = createdItems
                    .Where(c => !c.Entity.IsHardDeleted());

                await CreateRecordsAsync(reportableCreations, entitySetState, counters);
            }
        }

        if (updatedItems.Any())
        {
            await UpdateLastStatesAsync(updatedItems, entitySetState, partialUpdate);

            if (reportChanges)
            {
                // Updates with no Changes are still written, but no record is created for them.
                IEnumerable<LastStateWriteResult> reportableUpdates = updatedItems
                    .Where(item => item.Changes != null && item.Changes.Any());

                await CreateRecordsAsync(reportableUpdates, entitySetState, counters);
            }
        }

        // The counters receive every result, including Intact and Failed ones, not only the
        // written ones.
        if (counters != null)
        {
            await counters.OnEntityUpdateAsync(saveResults, entitySetState);
        }

        // entities is enumerated again here to count the input, including entities dropped for a
        // missing original id.
        this.logger.Info($"Processed {entities.Count()} {entitySetState.Type} entities. Saved: {createdItems.Count()} Updated: {updatedItems.Count()}");
        return saveResults;
    }

    /// <summary>
    /// Inserts the new last states with excluded properties removed, then maps each insert result
    /// back to its write result by original id.
    /// </summary>
    private async Task CreateLastStatesAsync(
        IEnumerable<LastStateWriteResult> createdItems,
        EntitySetState entitySetState)
    {
        bool debugEnabled = this.logger.IsDebugEnabled;

        IEnumerable<DynamicInsertResult> createResults = await this.repository.CreateAsync(
            entitySetState.Partition.tableName,
            RemoveLksExcludedProps(createdItems.Select(item => item.Entity), entitySetState));

        foreach (DynamicInsertResult result in createResults)
        {
            // Matching uses the original id, not the reference, because the inserted objects may
            // be new GraphObjects built without the excluded properties.
            LastStateWriteResult? createdItem = createdItems.FirstOrDefault(
                item => item.OriginalId == result.Entity.GetOriginalId());

            if (result.Failure == null)
            {
                createdItem!.LastStateId = result.Id;

                // For the sake of caching optimization we must say
                // that entity has been already saved in this backup.
                // We can cache new entity without property values
                // but we won't be capable to look for last state ids
                // So simply let's merely allocate the entity
                // in our cache
                entitySetState.AllocateCreated(createdItem.Entity);

                // Only successful inserts get their hash cached, so a failed one is read and
                // compared again on a later run.
                this.hashService.KeepEntity(createdItem.Entity, createdItem.HashCheck);

                if (debugEnabled)
                {
                    this.logger.Debug($"New discovered object {createdItem.Entity}");
                }

                continue;
            }

            // A failed insert keeps no LastStateId and is not allocated in the set state.
            createdItem!.Kind = LastStateUpdateKind.Failed;
            createdItem.Failure = result.Failure;
        }
    }

    /// <summary>
    /// Writes the updated last states in one of two ways, then allocates each item as changed or
    /// unchanged in the set state and caches its hash.
    /// </summary>
    private async Task UpdateLastStatesAsync(
        IEnumerable<LastStateWriteResult> updatedItems,
        EntitySetState entitySetState,
        bool partialUpdate)
    {
        bool debugEnabled = this.logger.IsDebugEnabled;
        if (partialUpdate)
        {
            // Partial mode sends only the properties named by changes and ignored changes, keyed
            // by last state id, in one batch request.
            var updateItems = new List<BatchUpdateItem>();
            foreach (LastStateWriteResult updatedItem in updatedItems)
            {
                var item = new BatchUpdateItem
                {
                    Id = updatedItem.LastStateId!,
                    Values = new GraphObject(),
                };

                // preserveNulls makes a property that became null be written as an explicit null
                // instead of being left out of the patch.
                void AddBatchValue(string name)
                {
                    var propValue = updatedItem.Entity.Get(name);
                    item.Values.Set(name, propValue, preserveNulls: true);
                }

                if (updatedItem.Changes?.Any() == true)
                {
                    foreach (GraphChange change in updatedItem.Changes)
                    {
                        AddBatchValue(change.Property);
                    }
                }

                if (updatedItem.IgnoredChanges?.Any() == true)
                {
                    // Ignored change paths are reduced to their first segment. For example,
                    // "address/city" and "address/zip" both become "address", and that whole
                    // property is written once.
                    string[] ignoRelatedProps = updatedItem.IgnoredChanges
                        .Select(a => a.Split("/").First())
                        .Distinct().ToArray();

                    foreach (string ignoredProp in ignoRelatedProps)
                    {
                        AddBatchValue(ignoredProp);
                    }
                }

                // Items with no changed or ignored properties are left out of the batch.
                if (!item.Values.IsEmpty())
                {
                    updateItems.Add(item);
                }
            }

            await this.requestService.BatchUpdateAsync(
                GraphPath.Build(entitySetState.StoragePath),
                updateItems,
                true,
                ExecutionFlow.Direct);
        }
        else
        {
            // Full mode writes whole entities through the repository, minus the excluded
            // properties.
            var updates = RemoveLksExcludedProps(updatedItems.Select(item => item.Entity), entitySetState);
            await this.repository.UpdateAsync(entitySetState.Partition.tableName, updates);
        }

        foreach (LastStateWriteResult updatedItem in updatedItems)
        {
            // Items whose changes were all ignored are still written above, but they count as
            // unchanged in the set state.
            if (updatedItem.Changes?.Any() == true)
            {
                entitySetState.AllocateChanged(updatedItem.Entity);
                if (debugEnabled)
                {
                    this.logger.Debug($"Object was changed. {updatedItem.Entity}");
                }
            }
            else
            {
                if (debugEnabled)
                {
                    this.logger.Debug($"Ignored changes. {updatedItem.Entity}");
                }

                entitySetState.AllocateUnchanged(updatedItem.Entity);
            }

            this.hashService.KeepEntity(updatedItem.Entity, updatedItem.HashCheck);
        }
    }

    /// <summary>
    /// Creates change records, then copies ChangeTime and SourceId back onto each write result from
    /// the first change that has a matching last state id and a non-null source id.
    /// </summary>
    private async Task CreateRecordsAsync(
        IEnumerable<LastStateWriteResult> lastStateWrites,
        EntitySetState setState,
        IBackupCounters? counters)
    {
        if (lastStateWrites.Any())
        {
            IEnumerable<RecordPropChange>? propChanges =
                await this.recordsCollector.AddEntityRecordsAsync(lastStateWrites, setState, counters);

            foreach (LastStateWriteResult writeResult in lastStateWrites)
            {
                RecordPropChange? change = propChanges?.FirstOrDefault(a => a.LastStateId == writeResult.LastStateId && a.SourceId != null);
                if (change != null)
                {
                    writeResult.ChangeTime = change.ChangeTime;
                    writeResult.SourceId = change.SourceId;
                }
            }
        }
    }

    /// <summary>
    /// Reads live snapshots from a database using original ids from received collection of entities.
    /// </summary>
    /// <remarks>
    /// This method ignores absolutely equal entities and won't read them out.
    /// </remarks>
    /// <param name="entitySetState">Backup state.</param>
    /// <param name="saveResults">Saving data.</param>
    /// <param name="selection">Property names to read.</param>
    /// <returns>Results list.</returns>
    private async Task<IEnumerable<EntityPair>> ReadSnapshotEntitiesAsync(
        EntitySetState entitySetState,
        IEnumerable<LastStateWriteResult> saveResults,
        IEnumerable<string>? selection)
    {
        // Only results that are not Intact are read, so hash-matched entities cost no storage
        // read.
        IEnumerable<string> originalIds = saveResults
            .Where(item => item.Kind != LastStateUpdateKind.Intact)
            .Select(item => item.OriginalId);

        if (!originalIds.Any())
        {
            return Array.Empty<EntityPair>();
        }

        var results = new List<EntityPair>();
        // Ids are escaped for the query and materialized once. Matching below still uses the
        // unescaped ids returned in the stored items.
        originalIds = originalIds.Select(UriHelper.EscapeValue).ToArray();
        IEnumerable<GraphObject> snapshotItems = await this.chunkReader.ReadAsync(
            entitySetState.StoragePath,
            originalIds,
            "originalId",
            null,
            selection,
            ExecutionFlow.Direct);

        foreach (LastStateWriteResult entityResult in saveResults)
        {
            if (entityResult.Kind != LastStateUpdateKind.None)
            {
                continue;
            }

            GraphObject? snapshotItem = snapshotItems.FirstOrDefault(
                item => item.GetOriginalId() == entityResult.OriginalId);

            if (snapshotItem != null)
            {
                results.Add(new EntityPair(entityResult.Entity, snapshotItem));
            }
        }

        // Hybrid matching runs only on later runs of office-type sets when the read count differs
        // from the result count. For example, with 10 results of which 2 were hash-matched and 8
        // found, 8 differs from 10, so matching runs; but only undecided results without a stored
        // item are passed on.
        if (!entitySetState.FirstRun
            && entitySetState.IsOfficeType
            && snapshotItems.Count() != saveResults.Count())
        {
            await MatchHybridEntitiesAsync(entitySetState, saveResults, snapshotItems, results);
        }

        return results;
    }

    /// <summary>
    /// For an incremental run with a custom selection, returns the selected properties that appear
    /// on at least one entity, plus the mandatory ones. For example, selected {a, b} and entity
    /// properties {b, c} give {b} plus the mandatory set. Otherwise it returns null.
    /// </summary>
    private HashSet<string>? GetLastStatePropSelection(
        IEnumerable<LastStateWriteResult> saveResults,
        EntitySetState entitySetState,
        bool incremental)
    {
        if (!incremental || entitySetState.IsDefaultSelected || entitySetState.IsAllSelected)
        {
            return null;
        }

        var selection = entitySetState.SelectedProps.ToHashSet();
        var saveProps = saveResults.SelectMany(a => a.Entity.Properties.Keys).ToHashSet();
        var selectionToAdd = selection.Intersect(saveProps).ToHashSet();
        selectionToAdd.UnionWith(this.mandatoryLastStateProps);
        return selectionToAdd;
    }

    /// <summary>
    /// Marks the entity as settled and records it as unchanged in the set state, so later runs can
    /// recognize it.
    /// </summary>
    private void MarkUnchanged(
        LastStateWriteResult entityResult,
        EntitySetState entitySetState)
    {
        entityResult.Kind = LastStateUpdateKind.Intact;
        entitySetState.AllocateUnchanged(entityResult.Entity);
    }

    /// <summary>
    /// Builds one write result per entity that has an original id. Entities without one are only
    /// logged, never returned.
    /// </summary>
    private IEnumerable<LastStateWriteResult> PrepareWriteResults(
        IEnumerable<GraphObject> entities,
        EntitySetState entitySetState,
        string? correlationId)
    {
        var results = new List<LastStateWriteResult>();
        foreach (GraphObject entity in entities)
        {
            this.entityAdapter.RemoveExpandedLinks(entity);

            var item = new LastStateWriteResult
            {
                Entity = entity,
                Kind = LastStateUpdateKind.None,
                CorrelationId = correlationId ?? Guid.NewGuid().ToString()
            };

            EntityState? currentState;
            // The Intact kind set here has no effect, because the item is skipped before it is
            // added to the results.
            if (item.OriginalId == null)
            {
                item.Kind = LastStateUpdateKind.Intact;
                this.logger.Warn($"Unable to save entity {entity} since its original Id is missing");
                continue;
            }
            else
            {
                // If we have such original identifier we try to recognize it in this backup
                // and though we can reduce a number of entities to persist.
                currentState = entitySetState.GetEntityState(entity.GetOriginalId());
            }

            // ??= only fills LastStateId when it is still unset, using the set state's record for
            // this original id.
            item.LastStateId ??= currentState?.LastStateId;

            if (entitySetState.UseHashing)
            {
                // Hash optimization. Doesn't wait for last state verification
                item.HashCheck = this.hashService.GetHash(item.Entity, entitySetState.SelectionHash);
                // A matching hash settles the entity as unchanged before any storage read or
                // comparison.
                if (item.HashCheck?.Matched ?? false)
                {
                    MarkUnchanged(item, entitySetState);
                }
            }

            // The snapshot time is stamped on every returned entity, including hash-matched ones.
            item.Entity.SetSnapshotTime(entitySetState.SnapshotState.CreationTime);
            results.Add(item);
        }

        return results;
    }

    /// <summary>
    /// Runs every handler's PreCreateAsync on each creation candidate, in order, and keeps only
    /// those that are not Intact afterwards.
    /// </summary>
    private async Task<IEnumerable<LastStateWriteResult>> PrepareCreationsAsync(
        IEnumerable<LastStateWriteResult> writeResults,
        EntitySetState entitySetState)
    {
        var results = new List<LastStateWriteResult>();
        IEnumerable<LastStateWriteResult> createdItems = writeResults.Where(
            item => item.Kind == LastStateUpdateKind.Created || item.Kind == LastStateUpdateKind.PreCreated);

        foreach (LastStateWriteResult createdItem in createdItems)
        {
            foreach (ILastStateHandler handler in this.handlers)
            {
                await handler.PreCreateAsync(createdItem, entitySetState);
            }

            if (createdItem.Kind == LastStateUpdateKind.Intact)
            {
                continue;
            }

            results.Add(createdItem);
        }

        return results;
    }

    /// <summary>
    /// Runs synchronously: it selects the Modified and PostCreated results and wraps the list in a
    /// completed task.
    /// </summary>
    private Task<IEnumerable<LastStateWriteResult>> PrepareUpdateResultsAsync(
        IEnumerable<LastStateWriteResult> writeResults,
        EntitySetState entitySetState)
    {
        var results = new List<LastStateWriteResult>();
        IEnumerable<LastStateWriteResult> updatedItems = writeResults.Where(
            item => item.Kind == LastStateUpdateKind.Modified || item.Kind == LastStateUpdateKind.PostCreated);

        foreach (LastStateWriteResult updatedItem in updatedItems)
        {
            if (updatedItem.Kind == LastStateUpdateKind.Intact)
            {
                continue;
            }

            results.Add(updatedItem);
        }

        return Task.FromResult<IEnumerable<LastStateWriteResult>>(results);
    }

    private async Task PreCheckAsync(
        LastStateWriteResult writeResult,
        EntitySetState entitySetState)
    {
        foreach (ILastStateHandler handler in this.handlers)
        {
            await handler.PreCheckAsync(writeResult, entitySetState);
        }
    }

    /// <summary>
    /// Asks the hybrid service to pair undecided entities that have no stored item under their
    /// original id with existing last states. It then adds the pairs to result, or swaps them into
    /// pairs that already use the same last state.
    /// </summary>
    private async Task MatchHybridEntitiesAsync(
        EntitySetState entitySetState,
        IEnumerable<LastStateWriteResult> saveResults,
        IEnumerable<GraphObject> snapshotItems,
        List<EntityPair> result)
    {
        // Only undecided results with no stored item under their original id are sent for
        // matching.
        LastStateWriteResult[] unmatched = saveResults
            .Where(r => r.Kind == LastStateUpdateKind.None && !snapshotItems.Any(s => s.GetOriginalId() == r.OriginalId))
            .ToArray();

        if (!unmatched.Any())
        {
            return;
        }

        IEnumerable<EntityPair> matched = await this.hybridService.MatchStoredObjectsAsync(
            unmatched.Select(r => r.Entity),
            entitySetState.SystemId,
            entitySetState.Type);

        if (!matched.Any())
        {
            return;
        }
        else if (this.logger.IsWarnEnabled)
        {
            // Each pair is logged on its own indented line as the live object, then ">>>", then
            // the last state.
            string matches = string.Join("\r\n", matched.Select(a => "    " + a.Live + " >>> " + a.LastState).ToArray());
            this.logger.Warn($"Matched {matched.Count()} synced object last states:\r\n" +
                matches);
        }

        foreach (EntityPair match in matched)
        {
            // Absent deletion properties get explicit values, null and false, so that they are
            // compared against and written over the matched last state.
            if (!match.Live.IsValueSet("deletedDateTime"))
            {
                match.Live.Set("deletedDateTime", value: null, preserveNulls: true);
            }

            if (!match.Live.IsValueSet("hardDeleted"))
            {
                match.Live.Set("hardDeleted", false);
            }

            // Our entity may be duplicate to one of matched entity
            // In such case we should replace the last one with our created state
            string matchedLastStateId = match.LastState.GetId();
            // If a pair from the id read already uses this last state, that earlier live entity is
            // set to Intact and the pair is given the matched live object.
            EntityPair? found = result.FirstOrDefault(r => r.LastState.GetId() == matchedLastStateId);

            if (found != null)
            {
                this.logger.Warn($"Replacing last state.\r\n    {found.Live}\r\n    {match.Live}");
                LastStateWriteResult? lastWrite = saveResults.FirstOrDefault(r => ReferenceEquals(r.Entity, found.Live));

                if (lastWrite != null)
                {
                    lastWrite.Kind = LastStateUpdateKind.Intact;
                }

                found.Live = match.Live;
            }
            else
            {
                result.Add(match);
            }

            // Each match is recorded in the creation history under the live object's original id;
            // failures are only logged.
            await UpdateCreationHistoryAsync(match.LastState, match.Live.GetOriginalId());
        }
    }

    /// <summary>
    /// Without derived types, one lookup for the set's type applies to all entities, and the input
    /// is returned as is when it excludes nothing. With derived types, the excluded set is looked
    /// up per entity type.
    /// </summary>
    private IEnumerable<GraphObject> RemoveLksExcludedProps(IEnumerable<GraphObject> entities, EntitySetState setState)
    {
        ISet<string>? cachedExcluded = null;
        if (setState.DerivedTypes?.Any() != true)
        {
            cachedExcluded = this.annotationLookup.GetExcludedFromLastState(setState.Type);

            if (cachedExcluded?.Any() != true)
            {
                return entities;
            }
        }

        var results = new List<GraphObject>(entities.Count());
        foreach (GraphObject entity in entities)
        {
            ISet<string>? excluded = cachedExcluded;

            if (excluded == null)
            {
                string? type = entity.GetObjectType();
                if (type != null)
                {
                    excluded = this.annotationLookup.GetExcludedFromLastState(type);
                }
            }

            if (excluded != null && excluded.Any())
            {
                string[] propIntersection = entity.Properties.Keys.Where(excluded.Contains).ToArray();

                if (propIntersection.Length != 0)
                {
                    // A new GraphObject built from the entity, minus the excluded properties, is
                    // written instead, and the caller's entity is left as it was.
                    var clone = new GraphObject(entity);
                    MoreEnumerable.ForEach(propIntersection, a => clone.Remove(a));
                    results.Add(clone);
                    continue;
                }
            }

            results.Add(entity);
        }

        return results;
    }

    /// <summary>
    /// Records that the last state now belongs to the original id. Any exception is logged as a
    /// warning and not rethrown.
    /// </summary>
    private async Task UpdateCreationHistoryAsync(
        GraphObject lastState,
        string originalId)
    {
        try
        {
            await this.recreateHistoryService.CreateAsync(
                lastState,
                originalId);
        }
        catch (Exception ex)
        {
            this.logger.Warn(
                $"Failed to allocate a recreation history item. Last state: {lastState} Original Id: {originalId}",
                ex);
        }
    }

    /// <summary>
    /// Collects the base entity's structural property names, excluding persistentId, objectPath,
    /// displayType and builtIn.
    /// </summary>
    private static HashSet<string> GetMandatoryLastStateProps(ISchema schema)
    {
        var entityType = schema.GetEntityType("cyverex.graph.entity");
        return schema.GetStructuralProps(entityType)
            .Where(item => !IsId(item)
                && item != "objectPath"
                && item != "displayType"
                && item != "builtIn")
            .ToHashSet();

        static bool IsId(string name)
        {
            return name == "persistentId";
        }
    }
}
