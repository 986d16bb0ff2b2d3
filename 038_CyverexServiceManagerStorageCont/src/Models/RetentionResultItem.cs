namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a retention result item.
    /// </summary>
    /// <seealso cref="object"/>
    public class RetentionResultItem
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
        /// Gets or sets the deleted count.
        /// </summary>
        /// <value>The deleted count.</value>
        /// <remarks>
        /// Number of rows deleted (not including dependencies)
        /// </remarks>
        public long DeletedCount { get; set; }

        /// <summary>
        /// Gets or sets the deleted links count.
        /// </summary>
        /// <value>The deleted links count.</value>
        /// <remarks>
        /// Number of links deleted
        /// </remarks>
        public long DeletedLinksCount { get; set; }

        /// <summary>
        /// Gets or sets the archived count.
        /// </summary>
        /// <value>The archived count.</value>
        /// <remarks>
        /// Number of entities archived. This doesn't include the number of dependencies of each entity.
        /// </remarks>
        public long ArchivedCount { get; set; }

        /// <summary>
        /// Gets or sets the archived links count.
        /// </summary>
        /// <value>The archived links count.</value>
        /// <remarks>
        /// Number of links archived.
        /// </remarks>
        public long ArchivedLinksCount { get; set; }

        /// <summary>
        /// Appends the specified right item.
        /// </summary>
        /// <param name="right">The right.</param>
        internal void Append(RetentionResultItem right)
        {
            // Counts are summed per field; long sums of item counts are not checked for overflow.
            DeletedCount += right.DeletedCount;
            DeletedLinksCount += right.DeletedLinksCount;
            ArchivedCount += right.ArchivedCount;
            ArchivedLinksCount += right.ArchivedLinksCount;
        }
    }
}
