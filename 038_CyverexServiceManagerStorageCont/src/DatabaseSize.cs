namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes the database file sizes.
    /// </summary>
    /// <seealso cref="object"/>
    public class DatabaseSize
    {
        /// <summary>
        /// Gets or sets the rows allocated.
        /// </summary>
        /// <value>The rows allocated.</value>
        public long RowsAllocated { get; set; }

        /// <summary>
        /// Gets or sets the rows used.
        /// </summary>
        /// <value>The rows used.</value>
        public long RowsUsed { get; set; }

        /// <summary>
        /// Gets or sets the logs allocated.
        /// </summary>
        /// <value>The logs allocated.</value>
        public long LogsAllocated { get; set; }

        /// <summary>
        /// Gets or sets the logs used.
        /// </summary>
        /// <value>The logs used.</value>
        public long LogsUsed { get; set; }
    }
}
