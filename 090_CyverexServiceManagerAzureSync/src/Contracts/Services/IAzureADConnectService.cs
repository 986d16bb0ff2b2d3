using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.AzureSync.Contracts.Services;

/// <summary>
/// Azure AD Connect service
/// </summary>
public interface IAzureADConnectService
{
	/// <summary>
	/// Gets scheduler settings
	/// </summary>
	/// <param name="serverId">Sync server Id</param>
	/// <returns>Scheduler settings</returns>
	Task<SyncScheduler> GetSchedulerAsync(string serverId);

	/// <summary>
	/// Runs a deltha schedule policy.
	/// </summary>
	/// <param name="serverId">Id of the sync server</param>
	/// <param name="waitForIdleState">Wait until all syncronization tasks complete</param>
	/// <returns>Task</returns>
	Task StartDeltaPolicyAsync(string serverId, bool waitForIdleState);

	/// <summary>
	/// Starts a synchronization process for a list of domains
	/// </summary>
	/// <param name="domains">Domains</param>
	/// <param name="messages">Action log messsages</param>
	/// <returns>A list of domain entities that were synced</returns>
	public Task<IEnumerable<GraphObject>> StartDomainSyncAsync(IEnumerable<GraphObject> domains, IActionMessages messages);
}
