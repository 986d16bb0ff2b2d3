/*
 * Declares the contract for creating forest backup and recovery jobs and then changing them. The
 * later calls find the job by its string id, except ChangeForestSettingsAsync, which takes a
 * setting id. They update the recovery site, the default local backup path, standby backups,
 * verification results and default site forwarders.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.ForestRecovery.Models;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IForestJobsService
{
	Task<job> CreateMasterBackupJobAsync(string jobName, IEnumerable<networkStorage> storages);

	Task<job> CreateMasterControllerRecoveryJobAsync();

	Task<job> CreateCustomForestRecoveryJobAsync(IEnumerable<softLink> backups, planPopulationMethod discoveryKind);

	Task<job> CreateForestRecoveryJobAsync(string forest, DateTime pointInTime, bool oneDcPerDomain);

	Task<job> CreateStandbyForestRecoveryJobAsync(string forest, bool oneDcPerDomain, softLink subscription);

	Task AddForestSettingsAsync(string jobId, IEnumerable<softLink> backups, planPopulationMethod discoveryKind);

	/// <summary>
	/// Only settingId and newMethod are required; each later argument falls back to its type's
	/// default when left out.
	/// </summary>
	Task ChangeForestSettingsAsync(string settingId, controllerRecoveryMethod newMethod, string? targetUserName = default, string? targetUserPassword = default, string? dsrmPassword = default, dnsServerInstallationSettings dnsServerInstallation = default, string? preferredDnsServer = default);

	Task<job> CreateHostBackupJobAsync(managedHost host);

	Task UpdateRecoverySiteAsync(string jobId);

	Task UpdateDefaultLocalBackupPathAsync(string jobId);

	/// <summary>
	/// Each returned item pairs a controller setting with its selected and previous backup sets, so
	/// a caller can check IsChanged to find the settings whose backup was switched.
	/// </summary>
	Task<IEnumerable<ControllerSettingsBackup>> UpdateStandbyPlanBackupsAsync(string jobId, DateTime pointInTime);

	Task UpdateVerificationAsync(string jobId, executionResult executionResult);

	/// <summary>
	/// This overload also takes an instance id along with the job id and result.
	/// </summary>
	Task UpdateVerificationAsync(string jobId, executionResult executionResult, string instanceId);

	Task AddDefaultSiteForwarders(string jobId, string objectType);
}
