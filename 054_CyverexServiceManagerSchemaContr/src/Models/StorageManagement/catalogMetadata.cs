namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

/// <summary>
/// Represents catalog metadata.
/// </summary>
public class catalogMetadata : mediaMetadata
{
}
