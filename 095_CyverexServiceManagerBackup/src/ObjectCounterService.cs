/*
 * Refreshes the global object counters during backups at throttled intervals and manages a
 * one-time informational alert shown while the first collection after installation is still
 * running. During a job, ProgressAsync may raise the alert on a first run and then rebuilds the
 * counters once enough objects have been created or enough time has passed. UpdateAsync checks
 * system counters when any set is on its first run, and dismisses the alert once collection looks
 * complete. The alert is read through a lazily fetched cache that is replaced after each create or
 * dismiss, with those changes serialized by a single-entry semaphore.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualStudio.Threading;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class ObjectCounterService : IObjectCounterService
    {
        /// <summary>
        /// Meta tag used to create, look up and dismiss the first backup alert.
        /// </summary>
        private const string initialCollectionTag = "InitialCollection";

        /// <summary>
        /// First-run rebuilds may happen every 30 seconds and later ones every 5 minutes; an
        /// incomplete collection whose newest snapshot is older than 5 hours counts as complete,
        /// and alerts are only considered within one day of installation.
        /// </summary>
        private static readonly System.TimeSpan FirstUpdateTimeLimit = System.TimeSpan.FromSeconds(30);
        private static readonly System.TimeSpan CommonUpdateTimeLimit = System.TimeSpan.FromMinutes(5);
        private static readonly System.TimeSpan AlertLifeTimeLimit = System.TimeSpan.FromHours(5);
        private static readonly System.TimeSpan AlertCheckTimeLimit = System.TimeSpan.FromDays(1);

        // to avoid spamming
        private const int UpdateCountLimit = 1000;

        private readonly ILog logger;
        private readonly IStatisticsService statisticsService;
        private readonly ICheckpointService checkpointService;
        private readonly IRequestService requestService;
        private readonly IAlertActionsBuilder alertActionsBuilder;
        private readonly ISystemAlertsService systemAlertsService;
        /// <summary>
        /// Serializes alert creation and dismissal together with the cache reset that follows each
        /// of them.
        /// </summary>
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);
        private DateTime installationTime;
        /// <summary>
        /// Holds the last active alert; null means none exists. It is replaced rather than cleared,
        /// so the next read queries again.
        /// </summary>
        private AsyncLazy<systemAlert> initialBackupAlert;

        /// <summary>
        /// MinValue means no successful rebuild yet, so the first span is measured from the
        /// checkpoint's last snapshot time.
        /// </summary>
        private DateTime lastUpdate = DateTime.MinValue;

        public ObjectCounterService(IRequestService requestService, ICheckpointService checkpointService,
            IAlertActionsBuilder alertActionsBuilder,
            IStatisticsService statisticsService,
            ISystemAlertsService systemAlertsService,
            IDatabaseMetadata databaseMetadata,
            ILog logger)
        {
            this.logger = logger;
            this.statisticsService = statisticsService;
            this.alertActionsBuilder = alertActionsBuilder;
            this.requestService = requestService;
            this.checkpointService = checkpointService;
            this.systemAlertsService = systemAlertsService;
            this.installationTime = databaseMetadata.GetInstallationDateTime();
            ResetCachedAlert();
        }

        public async Task ProgressAsync(IJobActionContext context, EntitySetState setState)
        {
            if (context == null || setState == null)
            {
                return;
            }
            try
            {
                if (setState.FirstRun && (await IsAlertRequiredAsync()))
                {
                    await CreateAlertAsync();
                }

                var createdCount = setState.SnapshotState.EntitySets.Sum(a => a.CreatedCount);
                // Count stored after the last successful rebuild; it uses the same runtime
                // variable key as the Set below.
                var lastCreated = context.JobContext.RuntimeVariables.Get<int>("ObjectCounterService");
                var createdCountDelta = createdCount - lastCreated;

                var now = DateTime.UtcNow;
                var elapsed = lastUpdate == DateTime.MinValue ? setState.CheckPoint.lastSnapshotDateTime : lastUpdate;
                var updateSpan = now - elapsed;
                logger.Debug($"Backup stats update. Created: {createdCountDelta} Span: {updateSpan} Type: {setState.Type}");
                // Since && binds tighter than ||, more than 1000 new objects always triggers a
                // rebuild; otherwise at least one new object plus a long enough span is needed.
                // For example, 50 new objects after 40 seconds rebuild on a first run but not on
                // later runs, which need over 5 minutes.
                if (createdCountDelta > UpdateCountLimit || createdCountDelta > 0 && updateSpan > (setState.FirstRun ? FirstUpdateTimeLimit : CommonUpdateTimeLimit))
                {
                    var state = await statisticsService.TryBuildObjectsCounterAsync(true);
                    // Only a successful build advances the timestamp and baseline, so after a
                    // failure the next call sees the same delta and tries again.
                    if (state)
                    {
                        lastUpdate = DateTime.UtcNow;
                        context.JobContext.RuntimeVariables.Set("ObjectCounterService", createdCount);
                    }
                }
            }
            catch (Exception error)
            {
                // Errors are logged and swallowed, so counter reporting does not fail the job.
                logger.Warn("Failed to report stats: " + error.Message);
            }
        }

        public async Task UpdateAsync(IEnumerable<EntitySetState> entitySets)
        {
            try
            {
                // Compare counters from System and actual Object data 
                // Maybe not worth the effort to determine an optimal point for this operation
                // It should be calculated once per job anyway for the root objects
                // Should be rather fast because it uses cached object data
                if (entitySets.Any(s => s.FirstRun))
                {
                    var systems = entitySets.Select(s => s.SystemId).Distinct();
                    await statisticsService.CheckSystemCountersAsync(systems);
                }

                // The first read of the cached alert triggers the fetch.
                var alerted = await IsAlertedAsync();

                // Ensure completion state so we don't have to wait for better placed in code possible execution state updates
                // Also to ensure the global counter the alert should be created
                if (alerted)
                {
                    // The alert is dismissed only if it is new and collection looks complete.
                    alerted = await CheckCompletionAsync();
                }

                if (alerted)
                {
                    try
                    {
                        await locker.WaitAsync();
                        await systemAlertsService.DismissByMetaAsync(initialCollectionTag);
                        // Resetting makes the next read reflect the dismissal.
                        ResetCachedAlert();
                    }
                    finally
                    {
                        locker.Release();
                    }
                }
            }
            catch (Exception error)
            {
                logger.Warn("Failed to update counters: " + error.Message);
            }
        }

        /// <summary>
        /// Returns true when no incomplete checkpoint has a job, when none of those jobs is
        /// running, or when the newest snapshot is older than the alert lifetime. Any exception
        /// returns false.
        /// </summary>
        private async Task<bool> CheckCompletionAsync()
        {
            try
            {
                // Non-auxiliary checkpoints with no completion date are the incomplete ones.
                var filterOption = new FilterOption("auxiliary eq false and lastCompletionDateTime eq null");
                var checkPoints = await requestService.SearchAllAsync<checkpoint>(GraphPath.Checkpoints, new[] { "jobId", "lastSnapshotDateTime" }, new[] { filterOption });
                var jobIds = checkPoints.Where(a => a.jobId.HasValue).Select(a => a.jobId.ToString()).Distinct();
                if (!jobIds.Any())
                {
                    return true;
                }
                // Two ids a and b give "id eq 'a' or id eq 'b'".
                var jobIdFilter = string.Join(" or ", jobIds.Select(a => $"id eq '{a}'"));
                var jobs = await requestService.SearchAllAsync<job>(GraphPath.Jobs, new[] { "executionState" }, new[] { new FilterOption(jobIdFilter) }, ExecutionFlow.None);
                if (!jobs.Any(a => a.Get("executionState", executionState.none) == executionState.running))
                {
                    logger.Warn("No running jobs for incompplete checkpoints");
                    return true;
                }
                // If no checkpoint has a snapshot date, Max throws and the catch returns false.
                var lastSnapshotDateTime = checkPoints.Where(c => c.lastSnapshotDateTime.HasValue).Max(c => c.lastSnapshotDateTime.Value.Ticks);
                var snapDiff = new TimeSpan(DateTime.UtcNow.Ticks - lastSnapshotDateTime);

                // A newest snapshot 6 hours old exceeds the 5-hour limit and returns true.
                return snapDiff > AlertLifeTimeLimit;
            }
            catch
            {
                return false;
            }
        }

        private async Task CreateAlertAsync()
        {
            if (await CheckCompletionAsync())
            {
                logger.Info("Skipping first backup alert creation.");
                // A dismissed placeholder is non-null, so IsAlertRequiredAsync stops asking for an
                // alert, and it is not new, so IsAlertedAsync reports false until the next reset.
                initialBackupAlert = new AsyncLazy<systemAlert>(() => Task.FromResult(new systemAlert() { status = alertStatus.dismissed }), null);
                return;
            }

            try
            {
                await locker.WaitAsync();
                logger.Info("Creating first backup alert.");
                // Creates an informational alert tagged with the meta value, linking to the
                // collection jobs page.
                await systemAlertsService.CreateOrUpdateAsync(
                    Messages.Backup_FirstBackupAlertTitle,
                    alertActionsBuilder.BuildGraphReference(GraphPath.CollectionJobs,
                    Messages.Backup_FirstBackupAlertLink, false),
                    severity.informational,
                    true,
                    initialCollectionTag);
                ResetCachedAlert();
            }
            finally
            {
                locker.Release();
            }
        }

        private async Task<bool> IsAlertRequiredAsync()
        {
            // Outside the first day after installation no alert is needed, and no query is made.
            var required = DateTime.UtcNow - installationTime < AlertCheckTimeLimit;
            if (required)
            {
                required = await initialBackupAlert.GetValueAsync() == null;
            }
            return required;
        }

        private async Task<bool> IsAlertedAsync()
        {
            var alert = await initialBackupAlert.GetValueAsync();
            // Only status new counts, so a null alert or a dismissed one gives false.
            return alert?.status == alertStatus.@new;
        }

        private void ResetCachedAlert()
        {
            // The factory runs on the first GetValueAsync, and its result is shared by every later
            // await until the next reset.
            initialBackupAlert = new AsyncLazy<systemAlert>(() => systemAlertsService.GetLastActiveAsync(initialCollectionTag), null);
        }
    }
}
