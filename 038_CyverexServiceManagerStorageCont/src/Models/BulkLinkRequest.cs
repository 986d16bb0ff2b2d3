using System.Collections.Generic;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a bulk link request and or/unlink creation request.
    /// Both add/remove operations will be done in their corresponding left.
    /// </summary>
    /// <seealso cref="object"/>
    public class BulkLinkRequest
    {
        /// <summary>
        /// Gets or sets the ids to link/unlink.
        /// All the links will be deleted first.
        /// </summary>
        /// <value>The remove identifier.</value>
        public IEnumerable<LinkIds> Ids { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether no consistency check should be performed.
        /// </summary>
        /// <value><c>true</c> if [no consistency check]; otherwise, <c>false</c>.</value>
        public bool NoConsistencyCheck { get; set; }
    }
}
