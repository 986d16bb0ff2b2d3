using System.Net;

namespace Cyverex.ServiceManager.AzureSync.Contracts.Services;

/// <summary>
/// Provides Azure ADConnect shell service
/// </summary>
public interface IAzureConnectShell
{
	/// <summary>
	/// Gets instance information
	/// </summary>
	/// <param name="host">Host to query</param>
	/// <param name="credential">Credential used to perform the operation</param>
	/// <returns>Task</returns>
	Task<SyncServer> GetInstanceAsync(string host, NetworkCredential credential);

	/// <summary>
	/// Gets the current scheduler settings
	/// </summary>
	/// <param name="host">Host to query</param>
	/// <param name="credential">Credential used to perform the operation</param>
	/// <returns>Current scheduler settings</returns>
	Task<SyncScheduler> GetSchedulerAsync(string host, NetworkCredential credential);

	/// <summary>
	/// Performs a delta syncronization
	/// </summary>
	/// <param name="machineName">The remote machine to execute the call on.</param>
	/// <param name="credential">The credential to use with the remote call.</param>
	/// <param name="waitForIdleState">Wait until all syncronization tasks complete</param>
	/// <returns>Task</returns>
	Task RunDeltaPolicyAsync(string machineName, NetworkCredential credential, bool waitForIdleState);

	/// <summary>
	/// Checks connectivity
	/// </summary>
	/// <param name="host">Host to check</param>
	/// <param name="credential">Credential</param>
	/// <returns>Task</returns>
	Task CheckConnectivityAsync(string host, NetworkCredential credential);
}
