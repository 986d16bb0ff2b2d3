namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
    /// <summary>
    /// Represents storage metadata
    /// </summary>
    public class storageMetadata : mediaMetadata
    {
    }
}
