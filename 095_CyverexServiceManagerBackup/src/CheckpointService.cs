/*
 * Keeps one checkpoint record per partition, managed system, job and name in the graph store,
 * reached through the request service. CreateOrUpdateAsync finds or allocates the record and
 * advances its snapshot and full-sync fields at the start of a collection. CompleteAsync later
 * stores the completion time, sync cookie and collected property lists, and ResetAsync clears the
 * full-sync time so that the next update resets the cookie. One semaphore serializes those three
 * writers. A case-insensitive in-memory cache of property lists per checkpoint id lets
 * CompleteAsync skip rewriting unchanged lists and lets GetPropsAsync avoid fetching them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class CheckpointService : ICheckpointService
{
    /// <summary>
    /// Large list-valued fields. They are left out of searches and are read only by GetPropsAsync.
    /// </summary>
    private static readonly string[] heavyProps = new[] { "structProps", "links" };
    private readonly ILog logger;
    /// <summary>
    /// A count of one makes this an async mutex. It is not reentrant, so the helpers called while
    /// it is held must not take it again.
    /// </summary>
    private readonly SemaphoreSlim locker = new (1, 1);
    /// <summary>
    /// Holds the last property lists written or read for each checkpoint id. CheckPropsUpdate
    /// compares against it, so it must change whenever the stored lists change.
    /// </summary>
    private readonly ConcurrentDictionary<string, CheckpointProps> collectedPropsCache =
        new (StringComparer.OrdinalIgnoreCase);
    private readonly string[] queryProps;
    private readonly IRequestService requestService;

    public CheckpointService(IRequestService requestService, ISchema schema, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        // Searches request every structural property of the checkpoint entity except the heavy
        // ones.
        var names = schema.GetStructuralProps(schema.GetEntityType("cyverex.graph.checkpoint"));
        this.queryProps = names.Except(heavyProps).ToArray();
    }

    /// <summary>
    /// Uses existing when given, otherwise searches. A checkpoint found or passed in has its
    /// previous and last snapshot fields shifted, may have its cookie reset, and is written back
    /// whole.
    /// </summary>
    public async Task<checkpoint> CreateOrUpdateAsync(checkpoint? existing, string managedSystemId, Guid snapshotId, Guid jobId, DateTime snapshotDateTime, partition partition, string? name = null, TimeSpan? resetPeriod = null, bool auxiliary = false)
    {
        await this.locker.WaitAsync();
        try
        {
            var checkPoint = existing ?? await this.FindCheckPointAsync(partition, managedSystemId, jobId, name);
            if (checkPoint is null)
            {
                // A new record already carries this snapshot, a collection count of 1 and a
                // full-sync time, so it is returned without the update steps below.
                checkPoint = await this.AllocateCheckPointAsync(managedSystemId, snapshotId, jobId, snapshotDateTime, partition, name, auxiliary);
                return checkPoint;
            }

            var wasReset = false;
            // Clearing lastCompletionDateTime keeps the auxiliary run's snapshot from being
            // shifted into the prev fields by the next step.
            if (!auxiliary && checkPoint.auxiliary)
            {
                this.logger.Warn(@$"Updating aux checkpoint to a regular one: {checkPoint}");
                checkPoint.auxiliary = false;
                checkPoint.lastCompletionDateTime = null;
                checkPoint.prevSnapshotDateTime = null;
            }

            // Only a completed run becomes the previous snapshot. If the last run never completed,
            // the prev fields stay and the last fields are simply overwritten.
            if (checkPoint.lastCompletionDateTime != null)
            {
                checkPoint.prevSnapshotId = checkPoint.lastSnapshotId;
                checkPoint.prevSnapshotDateTime = checkPoint.lastSnapshotDateTime;
            }

            // Example: last full sync 10 days ago with a 7-day period gives 10 > 7, so the cookie
            // is reset.
            if (checkPoint.lastFullSyncDateTime != null && resetPeriod != null
                          && DateTime.UtcNow - checkPoint.lastFullSyncDateTime.Value > resetPeriod.Value)
            {
                // Looks like it is time to reset the cookie to do a reconciliation...
                this.logger.Info($"Reconciliation cookie reset for {checkPoint} Last sync: {checkPoint.lastFullSyncDateTime} Period: {resetPeriod.Value}");
                wasReset = true;
            }
            else if (checkPoint.lastFullSyncDateTime == null && checkPoint.lastSnapshotState != null)
            {
                // Sometimes we need to manually reset the cookie to enforce a reconciliation...
                this.logger.Info($"Manual cookie reset for {checkPoint}");
                wasReset = true;
            }

            // This test runs before the cookie is cleared further down. A run that resets the
            // cookie in this same call therefore leaves the full-sync times unchanged here.
            if (checkPoint.lastSnapshotState is null)
            {
                // Sync cookie was reset, so we don't have full sync info... Keep a previous
                checkPoint.prevFullSyncDateTime = checkPoint.lastFullSyncDateTime;
                checkPoint.lastFullSyncDateTime = snapshotDateTime;
            }

            checkPoint.lastSnapshotId = snapshotId;
            checkPoint.lastSnapshotDateTime = snapshotDateTime;
            checkPoint.collectionCount++;

            if (wasReset)
            {
                checkPoint.lastSnapshotState = null;
                // Replaces the cached lists with a fresh instance so that the next CompleteAsync
                // compares against it rather than the lists from before the reset.
                this.CacheProps(checkPoint.id, new());
            }

            // The whole object is sent, including the jobId that FindCheckPointAsync may have set
            // only in memory.
            await this.UpdateAsync(checkPoint.id, checkPoint);
            return checkPoint;
        }
        finally
        {
            this.locker.Release();
        }
    }

    public async Task ResetAsync(string id)
    {
        try
        {
            this.logger.Info(@$"Resetting checkpoint {id}");
            await this.locker.WaitAsync();
            // The checkpoint's path is built from the checkpoints root and the id.
            var path = GraphPath.Build(GraphPath.Checkpoints, id);
            var slice = await this.requestService.TryGetAsync(path, new[] { "lastFullSyncDateTime" });
            var checkPoint = new GraphObject();
            // A partial object, so only the two full-sync fields change. Because the cookie is
            // kept, the next CreateOrUpdateAsync sees a manual reset.
            checkPoint.Set("lastFullSyncDateTime", null);
            checkPoint.Set("prevFullSyncDateTime", slice.Get("lastFullSyncDateTime"));
            await this.requestService.UpdateAsync(path, checkPoint);
        }
        finally
        {
            this.locker.Release();
        }
    }

    /// <summary>
    /// Writes a partial checkpoint. The property lists are included only when CheckPropsUpdate
    /// reports that they differ from the cache.
    /// </summary>
    public async Task CompleteAsync(string id, string? syncCookie, CheckpointProps props)
    {
        try
        {
            await this.locker.WaitAsync();
            var checkPoint = new checkpoint();
            checkPoint.lastCompletionDateTime = DateTime.UtcNow;
            checkPoint.lastSnapshotState = syncCookie;

            bool propsUpdated = this.CheckPropsUpdate(id, props);
            if (propsUpdated)
            {
                if (props.Structured is not null)
                {
                    // Empty names and duplicates are dropped before joining, but the cache below
                    // stores the props exactly as passed in.
                    checkPoint.structProps = PropName.JoinValues(props.Structured.Where(a => !a.IsEmpty()).Distinct());
                }

                if (props.Links is not null)
                {
                    checkPoint.links = PropName.JoinValues(props.Links.Where(a => !a.IsEmpty()).Distinct());
                }
            }

            await this.UpdateAsync(id, checkPoint);

            // The cache changes only after the store update returns. If the update throws, the old
            // entry stays and the next call writes the lists again.
            if (propsUpdated)
            {
                this.CacheProps(id, props);
            }
        }
        finally
        {
            this.locker.Release();
        }
    }

    public async Task<IEnumerable<checkpoint>> QueryAsync() => await this.requestService.SearchAllAsync<checkpoint>(GraphPath.Checkpoints);

    /// <summary>
    /// Serves from the cache when it can. Otherwise it fetches only the heavy fields and caches the
    /// split, non-empty names. It returns null and caches nothing when the checkpoint is not found.
    /// </summary>
    public async Task<CheckpointProps?> GetPropsAsync(string id)
    {
        if (this.collectedPropsCache.TryGetValue(id, out var cachedValue))
        {
            return cachedValue;
        }

        var fullCheckpoint = await this.requestService.TryGetAsync<checkpoint>(GraphPath.Build(GraphPath.Checkpoints, id), heavyProps);
        if (fullCheckpoint is not null)
        {
            cachedValue = new();
            if (fullCheckpoint.structProps is not null)
            {
                cachedValue.Structured = PropName.SplitValues(fullCheckpoint.structProps).Where(a => !a.IsEmpty()).ToArray();
            }

            if (fullCheckpoint.links is not null)
            {
                cachedValue.Links = PropName.SplitValues(fullCheckpoint.links).Where(a => !a.IsEmpty()).ToArray();
            }

            this.CacheProps(id, cachedValue);
        }

        return cachedValue;
    }

    /// <summary>
    /// Overwrites any existing entry for the id.
    /// </summary>
    private void CacheProps(string id, CheckpointProps props)
        => this.collectedPropsCache.AddOrUpdate(id, props, (_, _) => props);

    /// <summary>
    /// Returns true when there is no cache entry, or when a non-null list in props is missing from
    /// the cache or differs from it. The comparison is order-sensitive: [a,b] against cached [b,a]
    /// counts as changed. A null list in props is never compared.
    /// </summary>
    private bool CheckPropsUpdate(string id, CheckpointProps props)
    {
        if (!this.collectedPropsCache.TryGetValue(id, out var cachedValue))
        {
            return true;
        }

        if (props.Structured is not null)
        {
            if (cachedValue.Structured is null)
            {
                return true;
            }

            if (!props.Structured.SequenceEqual(cachedValue.Structured))
            {
                return true;
            }
        }

        if (props.Links is not null)
        {
            if (cachedValue.Links is null)
            {
                return true;
            }

            if (!props.Links.SequenceEqual(cachedValue.Links))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A missing persistentId becomes partition 0, matching the value used by searches. The first
    /// full sync is set to this snapshot's time.
    /// </summary>
    private async Task<checkpoint> AllocateCheckPointAsync(string managedSystemId, Guid snapshotId, Guid jobId, DateTime snapshotDateTime, partition partition, string? name, bool auxiliary = false)
    {
        var checkPoint = new checkpoint
        {
            managedSystemId = managedSystemId,
            partitionId = partition.persistentId ?? 0,
            entityType = partition.entityType,
            lastSnapshotDateTime = snapshotDateTime,
            lastSnapshotId = snapshotId,
            lastFullSyncDateTime = snapshotDateTime,
            collectionCount = 1,
            auxiliary = auxiliary,
            jobId = jobId,
            name = name,
        };

        this.logger.Info(@$"Creating a checkpoint. System: {managedSystemId} Snapshot: {snapshotId} Type: {partition.entityType}");
        var result = await this.requestService.CreateAsync<checkpoint>(GraphPath.Checkpoints, checkPoint);
        // Seeds the cache so that the first CompleteAsync compares against an empty entry.
        this.CacheProps(result.id, new());
        return result;
    }

    /// <summary>
    /// Tries an exact job match first. Failing that, it adopts a checkpoint stored without a job
    /// when that checkpoint's last snapshot history record names this job as its sourceRuleId.
    /// </summary>
    public async Task<checkpoint?> FindCheckPointAsync(partition partition, string mgmtSystemId, Guid jobId, string? name = null)
    {
        var checkPoint = await this.SearchFirstAsync(partition, mgmtSystemId, jobId, name);

        if (checkPoint is null)
        {
            // Possible a checkpoint was copied from another job.
            // Let's try find a checkpoint without job id and link it to this job.
            checkPoint = await this.FindCheckPointAsync(partition, mgmtSystemId, name);
            // && binds tighter than ||, so a jobId that is set and differs from this job rejects
            // the checkpoint.
            if (checkPoint is null || checkPoint.jobId is not null && checkPoint.jobId != jobId)
            {
                // no checkpoint or it has a different job id - so it was never executed by this job
                return null;
            }

            // check that checkpoint snapshot id of this job
            if (checkPoint.lastSnapshotId != Guid.Empty)
            {
                var snapshot = await this.requestService.TryGetAsync(GraphPath.Build(GraphPath.ExecutionHistory, checkPoint.lastSnapshotId.ToString()), new[] { "sourceRuleId" });
                // A missing history record counts as a different job.
                var isSameJob = snapshot is not null && snapshot.Get<string>("sourceRuleId", string.Empty).IsIdEqual(jobId.ToString());
                if (!isSameJob)
                {
                    return null;
                }

                // Set only on the returned object. It is persisted when the caller writes the
                // checkpoint, as CreateOrUpdateAsync does.
                checkPoint.jobId = jobId;
            }
        }

        return checkPoint;
    }

    public Task<checkpoint?> FindCheckPointAsync(partition partition, string mgmtSystemId, string? name = null)
        => this.SearchFirstAsync(partition, mgmtSystemId, null, name);

    /// <summary>
    /// Builds the filter text with single quotes doubled, so a'b becomes 'a''b'. An empty name
    /// matches only records whose name is null. The first record in lastSnapshotDateTime order is
    /// returned.
    /// </summary>
    private Task<checkpoint?> SearchFirstAsync(partition partition, string mgmtSystemId, Guid? jobId, string? name)
    {
        var persistentId = partition.persistentId ?? 0;
        // A null mgmtSystemId produces an empty quoted string.
        var filter = $"partitionId eq {persistentId} and managedSystemId eq '{mgmtSystemId?.Replace("'", "''")}'";
        if (jobId.HasValue)
        {
            filter += $" and jobId eq {jobId.Value}";
        }

        if (name.IsEmpty())
        {
            // no name or empty name
            filter += " and name eq null";
        }
        else
        {
            filter += @$" and name eq '{name?.Replace("'", "''")}'";
        }

        var options = new QueryOption[]
        {
            new FilterOption(filter),
            new OrderOption("lastSnapshotDateTime", false),
        };

        // Results carry only queryProps, so structProps and links are not loaded by this search.
        return this.requestService.SearchFirstAsync<checkpoint>(GraphPath.Checkpoints, this.queryProps, options);
    }

    private async Task UpdateAsync(string id, checkpoint checkPoint)
    {
        this.logger.Info(@$"Updating checkpoint. {checkPoint}");
        // Fire-and-forget style update with deferred execution flow, so no updated object is
        // returned.
        await this.requestService.UpdateNoResponseAsync(GraphPath.Build(GraphPath.Checkpoints, id), checkPoint, true, ExecutionFlow.Deferred);
    }
}
