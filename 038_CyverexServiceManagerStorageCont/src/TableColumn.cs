namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes a table column
    /// </summary>
    /// <seealso cref="object"/>
    public class TableColumn
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is nullable.
        /// </summary>
        /// <value><c>true</c> if this instance is nullable; otherwise, <c>false</c>.</value>
        public bool Nullable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is in a primary key.
        /// </summary>
        /// <value><c>true</c> if this instance is primary key; otherwise, <c>false</c>.</value>
        public bool PrimaryKey { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is computed.
        /// </summary>
        /// <value><c>true</c> if this instance is computed; otherwise, <c>false</c>.</value>
        public bool Computed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the column is text based.
        /// </summary>
        /// <value><c>true</c> if this instance is text based; otherwise, <c>false</c>.</value>
        public bool IsText { get; set; }

        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>The type of the data.</value>
        public string DataType { get; set; }

        /// <summary>
        /// Gets or sets the data length.
        /// </summary>
        /// <value>The data length.</value>
        public int? Length { get; set; }

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>The default value.</value>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the column ordinal.
        /// </summary>
        /// <value>The ordinal.</value>
        public int Ordinal { get; set; }
    }
}
