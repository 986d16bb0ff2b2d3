/*
 * Numeric event identifiers in ranges by area: 10001–10006 service lifecycle, 10100–10105 jobs,
 * 10150–10159 actions, 10200–10203 alerting rules, 10500–11200 collection, backup, storage and
 * retention work, 11500–11502 health-check findings, 15000 change audit and 20001–20003 alerts.
 * IEventLog.WriteEvent, IActionMessages.LogEventAsync and IMessageLogger.LogMessageAsync take
 * these values.
 */
namespace Cyverex.ServiceManager.Logging.Contracts
{
	public enum EventLogId
	{
		ServiceStarted = 10001,
		ServiceStopped = 10002,
		ServiceVersionInfo  = 10003,
		ServiceConfigInfo = 10004,
		ServiceStartFailed = 10005,
		ServiceCrash = 10006,

		JobStarted = 10100,
		JobCompletedSuccessfully = 10101,
		JobCompletedWithErrors = 10102,
		JobCompletedWithWarnings = 10103,

		JobContiniousCycleStarted = 10104,
		JobContiniousCycleCompleted = 10105,

		ActionStarted = 10150,
		ActionCompletedSuccessfully = 10151,
		ActionCompletedWithErrors = 10152,
		ActionCompletedWithWarnings = 10153,
		ActionCancelled = 10154,
		/// <summary>
		/// ActionSkipped takes 10159, numerically after the agent action values 10155–10158 that
		/// follow it.
		/// </summary>
		ActionSkipped = 10159,

		/// <summary>
		/// Agent action values sit inside the action range, between ActionCancelled and
		/// ActionSkipped.
		/// </summary>
		AgentActionStarted = 10155,
		AgentActionCompletedSuccessfully = 10156,
		AgentActionCompletedWithErrors = 10157,
		AgentActionCompletedWithWarnings = 10158,

		AlertingRuleStarted = 10200,
		AlertingRuleCompletedSuccessfully = 10201,
		AlertingRuleCompletedWithErrors = 10202,
		AlertingRuleCompletedWithWarnings = 10203,

		CollectingAuditLogs = 10500,
		ProcessingAuditLogs = 10600,

		BackingUp = 10701,
		BackupReconciliation = 10702,
		BackingUpDelta = 10703,
		DetectDeletions = 10704,

		CollectingControllerLogs = 10801,
		CollectedController = 10802,

		BackupInitialCollection = 10803,

		RunningStorageMaintenance = 10900,
		StorageIdxRebuild = 10901,
		StorageIdxReorganize = 10902,
		StorageIdxRebuildCompleted = 10903,
		StorageIdxReorganizeCompleted = 10903,

		BackupCompletedFile = 11001,
		CopyBackupFile = 11004,

		AgentAlreadyInstalled = 11100,

		ProcessingRetentionRule = 11200,

		// Health check
		HealthCheckBpaRuleError = 11500,
		HealthCheckBpaRuleWarn = 11501,
		HealthCheckBpaRuleInfo = 11502,

		ChangeRecordAudit = 15000,

		// Alerts
		NewChangeAlert = 20001,
		NewSystemAlert = 20002,
		NewRiskAlert = 20003,
	}
}
