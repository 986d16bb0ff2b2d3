namespace Cyverex.ServiceManager.AzureSync.Contracts;

/// <summary>
/// Connector data transfer object
/// </summary>
public class SyncConnector
{
	/// <summary>
	/// Connector Id
	/// </summary>
	public string Id
	{
		get; set;
	}

	/// <summary>
	/// Connector name
	/// </summary>
	public string Name
	{
		get; set;
	}

	/// <summary>
	/// Connector type (MV)
	/// </summary>
	public string Type
	{
		// Copied as is into the model's type field by Convert.
		get; set;
	}

	/// <summary>
	/// Connector subtype (MA subtype)
	/// </summary>
	public string Subtype
	{
		get; set;
	}

	/// <summary>
	/// Connector partitions
	/// </summary>
	public IEnumerable<SyncPartition> Partitions
	{
		// Convert maps each entry and throws if this is null.
		get; set;
	}
}
