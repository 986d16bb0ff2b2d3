/*
 * Declares the contract for creating preset jobs: system jobs, restore jobs for a recovery method,
 * forest and standby forest recovery jobs, master backup and controller recovery jobs, host
 * backups and cloud executor deployment.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IForestJobsTemplates
{
	Task InitSystemJobsAsync();

	Task<job> CreateRestoreSystemJobAsync(controllerRecoveryMethod method);

	Task<forestRecoveryJob> CreateForestJobAsync(string forestName);

	Task<standbyForestRecoveryJob> CreateStandbyForestJobAsync(string forestName);

	/// <summary>
	/// jobName may be left out and is then null.
	/// </summary>
	Task<domainControllersBackupJob> CreateMasterBackupJobAsync(string? jobName = default);

	Task<job> CreateMasterControllerRecoveryJobAsync();

	Task<job> CreateHostBackupJobAsync(managedHost host, softLink[] storages);

	/// <summary>
	/// update defaults to false when not passed.
	/// </summary>
	Task<job> CreateDeployToCloudExecutorJobAsync(bool update = false);
}
