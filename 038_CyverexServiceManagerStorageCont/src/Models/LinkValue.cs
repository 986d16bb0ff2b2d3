namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a link value between two values.
    /// </summary>
    /// <seealso cref="object"/>
    public class LinkValue : LinkIds
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public long Id { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Adds the link row's own Id in front of the fields printed by the base LinkIds text.
            return $"Id:{Id} Left: {LeftId} Right: {RightId} Type:{TypeId}";
        }
    }
}
