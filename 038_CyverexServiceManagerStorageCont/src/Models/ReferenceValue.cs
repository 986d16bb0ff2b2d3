namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a link value between two values.
    /// </summary>
    /// <seealso cref="object"/>
    public class ReferenceValue
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the left identifier.
        /// </summary>
        /// <value>The left identifier.</value>
        public string LeftId { get; set; }

        /// <summary>
        /// Gets or sets the right identifier.
        /// </summary>
        /// <value>The right identifier.</value>
        public string RightId { get; set; }

        /// <summary>
        /// Gets or sets the type identifier.
        /// </summary>
        /// <value>The type identifier.</value>
        public long TypeId { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Unlike LinkValue, the left and right identifiers here are strings rather than Guids.
            return $"Id:{Id} Left: {LeftId} Right: {RightId} Type:{TypeId}";
        }
    }
}
