namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes an index column.
    /// </summary>
    /// <seealso cref="object"/>
    public class IndexColumn
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>The position.</value>
        public int Position { get; set; }

        /// <summary>
        /// Gets or sets the type of the key.
        /// </summary>
        /// <value>The type of the key.</value>
        public byte KeyType { get; set; }
    }
}
