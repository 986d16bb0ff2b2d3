using System;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a link value between two values.
    /// </summary>
    /// <seealso cref="object"/>
    public class LinkIds
    {
        /// <summary>
        /// Gets or sets the identifier of the left value.
        /// </summary>
        /// <value>The left identifier.</value>
        public Guid LeftId { get; set; }

        /// <summary>
        /// Gets or sets the right identifier.
        /// </summary>
        /// <value>The right identifier.</value>
        public Guid RightId { get; set; }

        /// <summary>
        /// Gets or sets the type identifier.
        /// </summary>
        /// <value>The type identifier.</value>
        public long TypeId { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Guids print in their default hyphenated form.
            return $"Left: {LeftId} Right: {RightId} Type:{TypeId}";
        }
    }
}
