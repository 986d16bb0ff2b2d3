namespace Cyverex.ServiceManager.AzureSync.Contracts;

/// <summary>
/// Sync discovery result
/// </summary>
public class SyncDiscoveryResult
{
	/// <summary>
	/// The synchronization server owning the connector.
	/// </summary>
	public SyncServer Server
	{
		// Set by discovery to the server that owns the reported connectors.
		get; set;
	}

	/// <summary>
	/// The domain Id of the sync server
	/// </summary>
	public string ServerDomainId
	{
		get; set;
	}

	/// <summary>
	/// The AD computer Id of the sync server
	/// </summary>
	public string ComputerId
	{
		get; set;
	}

	/// <summary>
	/// The Azure AD tenant Id the server is connected with
	/// </summary>
	public string TenantId
	{
		// Cloud directory tenant the server syncs to, kept as a string Id.
		get; set;
	}

	/// <summary>
	/// Domain Ids
	/// </summary>
	public IEnumerable<string> DomainIds
	{
		// May list several domains served by one server.
		get; set;
	}
}
