using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Replication metadata helpers.
    /// </summary>
    public interface IReplMetadata
    {
        /// <summary>
        /// Parse XML of attribute replication metadata.
        /// </summary>
        /// <param name="metadataXml">Serialized XML of the value metadata.</param>
        /// <returns>Deserialized replication metadata.</returns>
        linkAttributeMetadata ParseValueMetadata(string metadataXml);

        /// <summary>
        /// Parse XML of attribute replication metadata.
        /// </summary>
        /// <param name="metadataXml">Serialized XML of the attribute metadata.</param>
        /// <returns>Deserialized replication metadata.</returns>
        attributeMetadata ParseAttrMetadata(string metadataXml);
    }
}
