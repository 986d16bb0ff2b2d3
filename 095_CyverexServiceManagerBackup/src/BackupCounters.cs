/*
 * Tallies what a backup run writes and reports its progress. Written entity results are counted as
 * created or updated items, and new records add to a history count. The three totals become the
 * job's stats. Updates are throttled, but finishing an entity set always reports. Finishing the
 * job also passes the snapshot's entity sets to the object counter service. Reporting failures are
 * logged as warnings and swallowed, so they do not fail the backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.Backup
{
    public class BackupCounters : IBackupCounters
    {
        /// <summary>
        /// Incremented through Interlocked so that concurrent callbacks do not lose counts.
        /// </summary>
        private int createdItems;
        private int updatedItems;
        private int historyItems;
        /// <summary>
        /// Starting at MinValue makes the first change report at once, because far more than a
        /// second has passed since then.
        /// </summary>
        private DateTime lastUpdate = DateTime.MinValue;
        private int lastUpdateCount = 0;
        private readonly ILog logger;
        private readonly IJobActionContext actionContext;
        private readonly IObjectCounterService objectCounterService;

        public BackupCounters(
            IObjectCounterService objectCounterService,
            IJobActionContext actionContext,
            ILog logger)
        {
            this.logger = logger;
            this.objectCounterService = objectCounterService;
            this.actionContext = actionContext;
        }

        public Task OnEntityUpdateAsync(IEnumerable<LastStateWriteResult> writeResults, EntitySetState setState)
        {
            Interlocked.Add(ref createdItems, writeResults.Count(a => a.Kind == LastStateUpdateKind.Created));
            Interlocked.Add(ref updatedItems, writeResults.Count(a => a.Kind == LastStateUpdateKind.Modified));

            return UpdateAsync(setState);
        }

        public Task OnRecordCreationAsync(int count, EntitySetState setState)
        {
            Interlocked.Add(ref historyItems, count);

            return UpdateAsync(setState);
        }

        public bool IsIdleRun
        {
            get
            {
                // True only when nothing was written: no history records and no created or
                // modified entities.
                return 0 == historyItems && 0 == createdItems && 0 == updatedItems;
            }
        }

        public statsCounter[] GetStats()
        {
            return new statsCounter[]
            {
                new integerStatsCounter { name = CounterName.RecordCount, value = historyItems },
                new integerStatsCounter { name = CounterName.CreatedItemCount, value = createdItems },
                new integerStatsCounter { name = CounterName.UpdatedItemCount, value = updatedItems }
            };
        }

        /// <summary>
        /// Reports unconditionally, bypassing the throttle in UpdateAsync.
        /// </summary>
        public Task OnEntitySetCompletionAsync(EntitySetState setState)
        {
            return ReportAsync(setState);
        }

        public async Task OnJobCompletionAsync(SnapshotState snapshot)
        {
            try
            {
                await actionContext.ReportStatsAsync(GetStats());
                // Runs only if stat reporting succeeded. An exception from either call skips the
                // rest and is only logged.
                await this.objectCounterService.UpdateAsync(snapshot.EntitySets);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to upate counters: {ex.Message}");
            }
        }

        private async Task ReportAsync(EntitySetState setState)
        {
            try
            {
                await actionContext.ReportStatsAsync(GetStats());
                await this.objectCounterService.ProgressAsync(actionContext, setState);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to upate counters: {ex.Message}");
            }
        }

        private Task UpdateAsync(EntitySetState setState)
        {
            int itemsProcessed = historyItems + createdItems + updatedItems;

            // Reports when more than 10 items have arrived since the last report, or when any have
            // arrived and over a second has passed. Example with a last count of 20: a total of 31
            // reports at once, 25 waits until a second has elapsed, and 20 never reports.
            if (itemsProcessed - lastUpdateCount > 10 ||
                (itemsProcessed != lastUpdateCount && DateTime.UtcNow - lastUpdate > TimeSpan.FromSeconds(1)))
            {
                lastUpdateCount = itemsProcessed;
                lastUpdate = DateTime.UtcNow;
                return ReportAsync(setState);
            }

            return Task.CompletedTask;
        }
    }
}
