namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes DB index info.
    /// </summary>
    /// <seealso cref="object"/>
    public class IndexInfo
    {
        /// <summary>
        /// Gets or sets the object identifier.
        /// </summary>
        /// <value>The object identifier.</value>
        public long ObjectId { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the index.
        /// </summary>
        /// <value>The identifier of the index.</value>
        public long IndexId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>The name of the table.</value>
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the fragmentation.
        /// </summary>
        /// <value>The fragmentation.</value>
        public double Fragmentation { get; set; }

        /// <summary>
        /// Gets or sets the record count.
        /// </summary>
        /// <value>The record count.</value>
        public int RecordCount { get; set; }

        /// <summary>
        /// Gets or sets the used space.
        /// </summary>
        /// <value>The used space.</value>
        public long UsedSpace { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // UsedSpace is divided by 1024 with integer division, so for example 3000 prints as 2;
            // the "KB Used" label follows the row count.
            return $"Name: {Name} Table: {TableName} Frg: {Fragmentation}% Rows: {RecordCount} KB Used: {UsedSpace / 1024}";
        }
    }
}
