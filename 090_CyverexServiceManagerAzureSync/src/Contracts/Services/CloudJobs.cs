using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;

namespace Cyverex.ServiceManager.AzureSync.Contracts.Services;

/// <summary>
/// Cloud jobs container class
/// </summary>
public class CloudJobs
{
	/// <summary>
	/// Prov job
	/// </summary>
	public cloudSyncJob ProvisioningJob
	{
		// Either job may be null when the configuration has not created it.
		get; set;
	}

	/// <summary>
	/// Password hash sync job
	/// </summary>
	public cloudSyncJob PasswordHashJob
	{
		get; set;
	}
}
