namespace Cyverex.ServiceManager.AzureSync.Contracts;

/// <summary>
/// Synchronization scheduler.
/// </summary>
public class SyncScheduler
{
	/// <summary>
	/// Value indicating how often a Sync Cycle can be started automatically after the end of the previous one. The value is based on the scheduler setting.
	/// </summary>
	public TimeSpan AllowedSyncCycleInterval
	{
		// TimeSpan values are passed to the model unchanged, with no unit conversion.
		get; set;
	}

	/// <summary>
	/// The duration that will be used, given the active SynchronizationPolicy and scheduler settings.
	/// </summary>
	public TimeSpan CurrentlyEffectiveSyncCycleInterval
	{
		get; set;
	}

	/// <summary>
	/// The sync cycle length.
	/// </summary>
	public TimeSpan CustomizedSyncCycleInterval
	{
		get; set;
	}

	/// <summary>
	/// The type of the next sync cycle that will run.
	/// </summary>
	public string NextSyncCyclePolicyType
	{
		get; set;
	}

	/// <summary>
	/// The time where the next Sync Cycle is expected to start.
	/// </summary>
	public DateTime NextSyncCycleStartTime
	{
		// Passed to the model as is, including its Kind.
		get; set;
	}

	/// <summary>
	/// A span of time representing how often the run history purge action is executed.
	/// The default value is 7 days (7:00:00:00). The minimum supported value is 1 day, and the maximum is 365 days.
	/// The run history controls the 'Operations' page.
	/// If the retention period is set to a higher value, you can see the run history for a longer duration on the 'Operations' page.
	/// The purge run history interval uses the D.HH:MM:SS format.
	/// </summary>
	public TimeSpan PurgeRunHistoryInterval
	{
		// Example: 7.00:00:00 means seven days between purges.
		get; set;
	}

	/// <summary>
	/// Enabled
	/// </summary>
	public bool SyncCycleEnabled
	{
		get; set;
	}

	/// <summary>
	/// On/Off maintenance task.
	/// </summary>
	public bool MaintenanceEnabled
	{
		get; set;
	}

	/// <summary>
	/// Syncronization staging mode On/Off
	/// </summary>
	public bool StagingModeEnabled
	{
		get; set;
	}

	/// <summary>
	/// Gets or sets the scheduler suspended.
	/// </summary>
	public bool SchedulerSuspended
	{
		get; set;
	}

	/// <summary>
	/// Gets or sets the synchronization cycle in process.
	/// </summary>
	public bool SyncCycleInProgress
	{
		// True while a cycle is running at the moment the scheduler is read.
		get; set;
	}
}
