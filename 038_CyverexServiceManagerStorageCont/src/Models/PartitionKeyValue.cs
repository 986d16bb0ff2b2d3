namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes one partition key value of a colocated link table.
    /// </summary>
    public class PartitionKeyValue
    {
        /// <summary>
        /// Gets or sets the key column name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the key value, e.g. the partition name.
        /// </summary>
        public string Value { get; set; }
    }
}
