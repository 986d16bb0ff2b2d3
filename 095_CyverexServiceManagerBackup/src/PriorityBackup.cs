/*
 * Keeps an in-memory queue, per backup job ID, of single entities to back up ahead of the regular
 * run. EnqueueAsync resolves the entity path's management system and its default backup configs.
 * For each config with delta backup and change tracking enabled, it records one item keyed by the
 * entity ID. DequeueAsync hands a running job the items that match its current action and removes
 * them. Both methods lock the shared dictionary.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class PriorityBackup : IPriorityBackup
{
    #region Fields

    private readonly ILog logger;
    private readonly IQueryFactory queryFactory;
    private readonly IAnnotationLookup annotationLookup;
    private readonly IManagementSystems managementSystems;
    private readonly IDefaultBackupJobs defaultJobs;
    /// <summary>
    /// Job ID to pending items; EnqueueAsync keeps at most one entry per entity ID within a job's
    /// list.
    /// </summary>
    private readonly Dictionary<string, List<PriorityBackupItem>> backupItems = new();

    #endregion
    #region Constructors

    public PriorityBackup(
        IQueryFactory queryFactory,
        IManagementSystems managementSystems,
        IAnnotationLookup annotationLookup,
        IDefaultBackupJobs defaultJobs,
        ILog logger)
    {
        this.logger = logger;
        this.queryFactory = queryFactory;
        this.managementSystems = managementSystems;
        this.annotationLookup = annotationLookup;
        this.defaultJobs = defaultJobs;
    }

    #endregion
    #region Methods

    public async Task EnqueueAsync(
        IJobActionContext context,
        string objectPath,
        bool rebuildLinks,
        DateTime checkpointTime)
    {
        var parsedPath = queryFactory.CreatePath(objectPath);
        var system = await managementSystems.TryGetSystemByEntityPathAsync(parsedPath);

        // Unable to determine the correct sytem
        if (system == null)
        {
            // Without a management system no backup config can be looked up, so the request is
            // dropped with a warning.
            logger.Warn("Priority backup: unable to determine system for " + objectPath);

            return;
        }

        // Default backup configurations
        var configs = await defaultJobs.GetBackupConfigsAsync(system, parsedPath.EntityType);

        // No backup configurations found
        if (configs?.Any() != true)
        {
            // Covers both a null result and an empty one.
            logger.Warn("Priority backup: unable to backup configs for " + objectPath);

            return;
        }

        foreach (var item in configs)
        {
            // Two conditions for Priority Backup to work
            // 1.) Delta Backup must be enabled
            // 2.) entitySet's Change Tracking must be enabled
            if (!annotationLookup.IsDeltaEnabled(item.EntityType) ||
                item.Action.enableChangeTracking == false)
            {
                continue;
            }

            // Takes the key for this config's entity type from the parsed path; when the path has
            // no such key the config is skipped.
            var id = parsedPath.LastKeyByType(item.EntityType);

            // No ID
            if (id.IsEmpty())
            {
                continue;
            }

            // Guards the dictionary and its lists against a concurrent EnqueueAsync or
            // DequeueAsync.
            lock (backupItems)
            {
                backupItems.TryGetValue(item.JobId, out var entries);

                if (entries == null)
                {
                    entries = new List<PriorityBackupItem>();
                    backupItems.TryAdd(item.JobId, entries);
                }

                // Remove obsolete records
                var match = entries.FirstOrDefault(a => a.Id.Is(id));

                // An existing entry for the same ID is replaced, so the latest checkpoint time,
                // path and rebuild flag win.
                if (match != null)
                {
                    entries.Remove(match);
                }

                entries.Add(
                    new PriorityBackupItem
                    {
                        BackupConfig = item,
                        Id = id,
                        CheckpointTime = checkpointTime,
                        Path = parsedPath,
                        RebuildLinks = rebuildLinks
                    });
            }
        }
    }

    /// <summary>
    /// Runs synchronously under the lock and returns an already completed task.
    /// </summary>
    public Task<IEnumerable<PriorityBackupItem>> DequeueAsync(
        IJobActionContext context,
        backupActionConfig currentAction)
    {
        var result = new List<PriorityBackupItem>();

        lock (backupItems)
        {
            backupItems.TryGetValue(context.JobContext.JobId, out var value);

            if (value?.Any() == true)
            {
                // Migrate matching actions
                foreach (var backupItem in value)
                {
                    // Only items whose backup action has the same name and entity set as the
                    // running action are handed out, compared with Is; the rest stay queued for
                    // other actions.
                    if (backupItem.BackupConfig.Action.name.Is(currentAction.name) &&
                        backupItem.BackupConfig.Action.entitySet.Is(currentAction.entitySet))
                    {
                        // Keeps only the first item for each entity ID.
                        if (!result.Any(a => a.Id.Is(backupItem.Id)))
                        {
                            result.Add(backupItem);
                        }
                    }
                }

                // Removes exactly the returned items from the job's queue, leaving non-matching
                // ones for later calls.
                value.RemoveAll(a => result.Contains(a));
            }
        }

        return Task.FromResult((IEnumerable<PriorityBackupItem>)result);
    }

    #endregion
}
