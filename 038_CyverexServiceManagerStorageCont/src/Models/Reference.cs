using System.Collections.Generic;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes generic table join in order to retrieve a single navigation property.
    /// </summary>
    /// <seealso cref="object"/>
    public class Reference
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the type of the left object.
        /// </summary>
        /// <value>The type of the left.</value>
        public string LeftType { get; set; }

        /// <summary>
        /// Gets or sets the type of the right object.
        /// </summary>
        /// <value>The type of the right.</value>
        public string RightType { get; set; }

        /// <summary>
        /// Gets or sets the relation d.
        /// </summary>
        /// <value>The relation d.</value>
        public string Relation { get; set; }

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
        /// The next four members have no description; they are set per query and are not included
        /// in ToString.
        /// </summary>
        public string LinkTable { get; set; }

        public string LeftIdAlias { get; set; }

        public string RightIdAlias { get; set; }

        public string TypeIdAlias { get; set; }

        /// <summary>
        /// Gets or sets the flags.
        /// </summary>
        /// <value>The flags.</value>
        public LinkFlags Flags { get; set; }

        /// <summary>
        /// Gets or sets the table the right partition shares with others (colocated typed tables).
        /// </summary>
        public string Colocated { get; set; }

        /// <summary>
        /// Gets or sets the partition key values of the colocated table, by key column.
        /// </summary>
        public IDictionary<string, PartitionKeyValue> PartitionKeys { get; set; }

        /// <summary>
        /// Not included in ToString, so two references differing only here print the same.
        /// </summary>
        public bool IsBackLink { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Key columns, link table, aliases and flags are not part of this text.
            return $"Id:{Id} Left: {LeftType} Right: {RightType} Relation: {Relation}";
        }
    }
}
