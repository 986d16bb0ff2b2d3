namespace Cyverex.ServiceManager.AzureSync.Contracts.Services;

/// <summary>
/// ADC discovery
/// </summary>
public interface IAzureADConnectDiscovery
{
	/// <summary>
	/// Adds a new ADC server and persists all the associated information to the database
	/// </summary>
	/// <param name="name">Ip or name of the windows server</param>
	/// <param name="account">Account that will be used to authenticate with the server</param>
	/// <param name="password">Password</param>
	/// <returns>Task</returns>
	Task AddServerAsync(string name, string account, string password);

	/// <summary>
	/// Gets a list of servers and persists newly discovered information to the database.
	/// </summary>
	/// <returns>List of synchronization servers</returns>
	public Task<IEnumerable<SyncDiscoveryResult>> DiscoverAsync();

	/// <summary>
	/// Discovers servers using the Azure AD connector and persists the discovered information to the database
	/// </summary>
	/// <returns>Task</returns>
	public Task DiscoverAndPersistAsync();
}
