using System;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a link definition.
    /// </summary>
    /// <seealso cref="object"/>
    public class LinkDefinition
    {
        /// <summary>
        /// Gets or sets the identifier of the link.
        /// </summary>
        /// <value>The identifier of the link.</value>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the link.
        /// </summary>
        /// <value>The unique identifier of the link.</value>
        public Guid UniqueId { get; set; }

        /// <summary>
        /// Gets or sets the type of the left object.
        /// </summary>
        /// <value>The type of the left object.</value>
        public string LeftType { get; set; }

        /// <summary>
        /// Gets or sets the type of the right object.
        /// </summary>
        /// <value>The type of the right object.</value>
        public string RightType { get; set; }

        /// <summary>
        /// Gets or sets the relation property name.
        /// </summary>
        /// <value>The link relation.</value>
        public string Relation { get; set; }

        /// <summary>
        /// Gets or sets the back link.
        /// </summary>
        /// <value>The back link.</value>
        public string BackLink { get; set; }

        /// <summary>
        /// Gets or sets the name of the right key column.
        /// </summary>
        /// <value>The name of the right key column.</value>
        public string RightKey { get; set; }

        /// <summary>
        /// Gets or sets the name of the left key column.
        /// </summary>
        /// <value>The name of the left key column.</value>
        public string LeftKey { get; set; }

        /// <summary>
        /// Gets or sets the flags.
        /// </summary>
        /// <value>The flags.</value>
        public LinkFlags Flags { get; set; }

        /// <summary>
        /// Gets or sets a description of the link for admin purposes.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the name of the link table.
        /// </summary>
        /// <value>The name of the link table.</value>
        public string LinkTable { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Key columns, link table, back link and description are left out of this text.
            return $"Id:{Id} Left: {LeftType} Right: {RightType} Relation: {Relation} Flags: {Flags}";
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        public LinkDefinition Clone()
        {
            // Shallow copy: all members are strings, values or the Guid, so the clone shares
            // nothing mutable with the original.
            return (LinkDefinition)MemberwiseClone();
        }
    }
}
