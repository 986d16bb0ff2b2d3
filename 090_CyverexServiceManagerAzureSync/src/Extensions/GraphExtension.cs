using System.Linq;
using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using entity = Cyverex.ServiceManager.Schema.Contracts.Models.entity;

namespace Cyverex.ServiceManager.AzureSync.Extensions
{
    /// <summary>
    /// Extension methods that map sync discovery contracts onto the azureSync schema models, one
    /// Convert overload per contract type.
    /// </summary>
    internal static class GraphExtension
    {
        public static azureSyncServer Convert(this SyncDiscoveryResult discoveryResult)
        {
            azureSyncServer server = new azureSyncServer();

            ((entity)server).id = discoveryResult.ComputerId;
            server.name = discoveryResult.Server.Host;
            // Connectors are mapped eagerly with ToArray, so the model holds a fixed snapshot. A
            // null Server or Connectors throws here.
            server.connectors = discoveryResult.Server.Connectors.Select(c => c.Convert()).ToArray();

            return server;
        }

        public static azureSyncConnector Convert(this SyncConnector connector)
        {
            return new azureSyncConnector()
            {
                id = connector.Id,
                name = connector.Name,
                type = connector.Type,
                subtype = connector.Type,
                partitions = connector?.Partitions
                    ?.Select(p => p.Convert())?
                    .ToArray()
            };
        }

        public static azureSyncPartition Convert(this SyncPartition part)
        {
            return new azureSyncPartition()
            {
                name = part.Name,
                distinguishedName = part.DN
            };
        }

        /// <summary>
        /// Copies each scheduler setting across unchanged, with no unit or time zone conversion.
        /// </summary>
        public static azureSyncScheduler Convert(this SyncScheduler scheduler)
        {
            return new azureSyncScheduler()
            {
                allowedSyncCycleInterval = scheduler.AllowedSyncCycleInterval,
                currentlyEffectiveSyncCycleInterval = scheduler.CurrentlyEffectiveSyncCycleInterval,
                customizedSyncCycleInterval = scheduler.CustomizedSyncCycleInterval,
                nextSyncCyclePolicyType = scheduler.NextSyncCyclePolicyType,
                nextSyncCycleStartTime = scheduler.NextSyncCycleStartTime,
                purgeRunHistoryInterval = scheduler.PurgeRunHistoryInterval,
                syncCycleEnabled = scheduler.SyncCycleEnabled,
                maintenanceEnabled = scheduler.MaintenanceEnabled,
                stagingModeEnabled = scheduler.StagingModeEnabled,
                schedulerSuspended = scheduler.SchedulerSuspended,
                syncCycleInProgress = scheduler.SyncCycleInProgress
            };
        }
    }
}
