namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes an overall retention query per entity.
    /// </summary>
    /// <seealso cref="object"/>
    public class RetentionQueryItem
    {
        /// <summary>
        /// Gets or sets the type of the object.
        /// </summary>
        /// <value>The type of the object.</value>
        public string ObjectType { get; set; }

        /// <summary>
        /// Gets or sets the table.
        /// </summary>
        /// <value>The table.</value>
        public string Table { get; set; }

        /// <summary>
        /// Gets or sets the table columns.
        /// </summary>
        /// <value>The table columns.</value>
        public string[] TableColumns { get; set; }

        /// <summary>
        /// Gets or sets the identifiers.
        /// </summary>
        /// <value>The identifiers.</value>
        public string[] Ids { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Ids must not be null here or this text throws.
            return $"Table: {Table} Type: {ObjectType} Count: {Ids.Length}";
        }
    }
}
