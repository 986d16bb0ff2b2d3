namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a DB table info.
    /// </summary>
    /// <seealso cref="object"/>
    public class TableInfo
    {
        /// <summary>
        /// Gets or sets the object identifier.
        /// </summary>
        /// <value>The object identifier.</value>
        public long ObjectId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the total space.
        /// </summary>
        /// <value>The total space.</value>
        public long TotalSpace { get; set; }

        /// <summary>
        /// Gets or sets the used space.
        /// </summary>
        /// <value>The used space.</value>
        public long UsedSpace { get; set; }

        /// <summary>
        /// Gets or sets the unused space.
        /// </summary>
        /// <value>The unused space.</value>
        public long UnusedSpace { get; set; }

        /// <summary>
        /// Gets or sets the record count.
        /// </summary>
        /// <value>The record count.</value>
        public int RecordCount { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Sizes are divided by 1024 with integer division, so 1500 prints as 1 KB.
            return $"Name: {Name} Total: {TotalSpace / 1024} KB Used: {UsedSpace / 1024} Unused: {UnusedSpace / 1024} Rows: {RecordCount} Description: {Description}";
        }
    }
}
