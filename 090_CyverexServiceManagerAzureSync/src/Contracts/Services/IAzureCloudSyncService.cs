using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.AzureSync.Contracts.Services;

/// <summary>
/// Cloud sync service
/// </summary>
public interface IAzureCloudSyncService
{
	/// <summary>
	/// Creates a new cloud sync configuration
	/// </summary>
	/// <param name="publishedResource">Published edirectory config link</param>
	/// <returns>Task</returns>
	Task CreateConfigurationAsync(softLink publishedResource);

	/// <summary>
	/// Synchronizes all new objects and password hashes with cloud directory
	/// </summary>
	/// <param name="domainIds">The domainIds.</param>
	/// <param name="messages">Action log meessages</param>
	/// <returns>List of domains</returns>
	public Task<IEnumerable<GraphObject>> StartDomainSyncAsync(IEnumerable<GraphObject> domainIds, IActionMessages messages);

	/// <summary>
	/// Starting cloud sync jobs for the configuration connectors associated with the cloud directory.
	/// </summary>
	/// <param name="configurationId">Configuration Id</param>
	/// <returns>Task</returns>
	public Task StarSyncJobsAsync(string configurationId);

	/// <summary>
	/// Discovers supported domains and persists updates into the database
	/// </summary>
	/// <returns>Task</returns>
	public Task DiscoverAndPersistAsync();

	/// <summary>
	/// Gets the current jobs executed by a cloud sync configuration.
	/// </summary>
	/// <param name="configurationId">Id of the cloud sync configuration</param>
	Task<CloudJobs> GetSyncJobsAsync(string configurationId);

	/// <summary>
	/// Gets all cloud sync agents associated with the current Azure tenant.
	/// </summary>
	/// <param name="configurationId">Configuration Id</param>
	Task<IEnumerable<GraphObject>> GetAgentsAsync(string configurationId);
}
