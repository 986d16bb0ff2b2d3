/*
 * Scheduler state returned by GetSchedulerAsync, with intervals as TimeSpan values, the next start
 * as a DateTime and the status flags as booleans, with nothing checked between them.
 */
namespace Cyverex.ServiceManager.AzureSync.Contracts
{
    using System;

    public class SyncScheduler
    {
        public TimeSpan AllowedSyncCycleInterval { get; set; }

        public TimeSpan CurrentlyEffectiveSyncCycleInterval { get; set; }

        public TimeSpan CustomizedSyncCycleInterval { get; set; }

        /// <summary>
        /// The policy type is a free string, so no fixed set of values is enforced.
        /// </summary>
        public string NextSyncCyclePolicyType { get; set; }

        public DateTime NextSyncCycleStartTime { get; set; }

        public TimeSpan PurgeRunHistoryInterval { get; set; }

        public bool SyncCycleEnabled { get; set; }

        public bool MaintenanceEnabled { get; set; }

        public bool StagingModeEnabled { get; set; }

        public bool SchedulerSuspended { get; set; }

        public bool SyncCycleInProgress { get; set; }
    }
}
