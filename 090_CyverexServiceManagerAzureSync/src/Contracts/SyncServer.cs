using System.Net;

namespace Cyverex.ServiceManager.AzureSync.Contracts;

/// <summary>
/// Sync server data transfer object
/// </summary>
public class SyncServer
{
	/// <summary>
	/// Host name
	/// </summary>
	public string Host
	{
		get; set;
	}

	/// <summary>
	/// Connectors
	/// </summary>
	public SyncConnector[] Connectors
	{
		get; set;
	}

	/// <summary>
	/// Server logon account credential
	/// </summary>
	public NetworkCredential Credential
	{
		// Logon for the remote calls that the shell interface makes against Host.
		get; set;
	}
}
