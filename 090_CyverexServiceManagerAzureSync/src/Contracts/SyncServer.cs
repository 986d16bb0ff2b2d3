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
	/// Computer name, port, version and server type as stored with the server entity
	/// </summary>
	public string ComputerName
	{
		get; set;
	}

	public int? Port
	{
		get; set;
	}

	public string Version
	{
		get; set;
	}

	public string ServerType
	{
		get; set;
	}

	/// <summary>
	/// Partitions of the connectors' domains; empty when none is known
	/// </summary>
	public IEnumerable<SyncPartition> ConnectorDomains
	{
		get; set;
	} = Array.Empty<SyncPartition>();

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
