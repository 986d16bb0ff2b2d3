using System.Collections.Generic;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a link request.
    /// </summary>
    /// <seealso cref="object"/>
    public class LinkRequest
    {
        /// <summary>
        /// Gets or sets the identifier of the left object.
        /// </summary>
        /// <value>The identifier of the left.</value>
        public string LeftId { get; set; }

        /// <summary>
        /// Gets or sets the type of the left object.
        /// </summary>
        /// <value>The type of the left.</value>
        public string LeftType { get; set; }

        /// <summary>
        /// Gets or sets the type of the right objects.
        /// </summary>
        /// <value>The type of the right.</value>
        public string RightType { get; set; }

        /// <summary>
        /// Gets or sets the relation.
        /// </summary>
        /// <value>The relation.</value>
        public string Relation { get; set; }

        /// <summary>
        /// Gets or sets the identifiers of the right objects.
        /// </summary>
        /// <value>The identifiers of the right objects.</value>
        public IEnumerable<string> RightIds { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether no consistency checks should be performed.
        /// </summary>
        /// <value><c>true</c> if [no consistency check]; otherwise, <c>false</c>.</value>
        public bool NoConsistencyCheck { get; set; }
    }
}
