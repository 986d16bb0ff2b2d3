namespace Cyverex.ServiceManager.AzureSync.Contracts;

/// <summary>
/// AzureSync partition
/// </summary>
public class SyncPartition
{
	/// <summary>
	/// Partition DN
	/// </summary>
	public string DN
	{
		// Copied into distinguishedName by Convert.
		get; set;
	}

	/// <summary>
	/// Partition name
	/// </summary>
	public string Name
	{
		get; set;
	}
}
