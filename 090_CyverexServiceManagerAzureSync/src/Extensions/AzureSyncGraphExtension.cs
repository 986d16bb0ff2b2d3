using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;

namespace Cyverex.ServiceManager.AzureSync.Extensions;

/// <summary>
/// AzureSync Graph extension methods
/// </summary>
internal static class AzureSyncGraphExtension
{
	/// <summary>
	/// Convert internal connector class to the model one
	/// </summary>
	/// <param name="connector">Connector to convert</param>
	/// <returns>Model connector</returns>
	public static azureSyncConnector Convert(this SyncConnector connector)
	{
		// Only the partition access is null-guarded; a null connector still throws on the earlier
		// members, and null Partitions throws inside Select.
		return new azureSyncConnector()
		{
			id = connector.Id,
			name = connector.Name,
			type = connector.Type,
			subtype = connector.Subtype,
			partitions = connector?.Partitions.Select(Convert).ToArray()
		};
	}

	/// <summary>
	/// Convert internal partition class to the model one
	/// </summary>
	/// <param name="part">Partition to convert</param>
	/// <returns>Model partition</returns>
	public static azureSyncPartition Convert(this SyncPartition part)
	{
		// DN maps to distinguishedName; a null partition throws.
		return new azureSyncPartition
		{
			name = part.Name,
			distinguishedName = part.DN
		};
	}

	/// <summary>
	/// Convert internal scheduler class to the model one
	/// </summary>
	/// <param name="scheduler">Scheduler to convert</param>
	/// <returns>Model scheduler</returns>
	public static azureSyncScheduler Convert(this SyncScheduler scheduler)
	{
		// A flat field-by-field copy; a null scheduler throws.
		return new azureSyncScheduler()
		{
			allowedSyncCycleInterval = scheduler.AllowedSyncCycleInterval,
			currentlyEffectiveSyncCycleInterval= scheduler.CurrentlyEffectiveSyncCycleInterval,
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
