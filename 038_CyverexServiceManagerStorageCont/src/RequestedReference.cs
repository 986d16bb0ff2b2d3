using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes a DB reference and which columns were requested by the select.
    /// </summary>
    /// <seealso cref="object" />
    public class RequestedReference
    {
        /// <summary>
        /// Gets or sets the reference.
        /// </summary>
        /// <value>The reference.</value>
        public Reference Reference { get; set; }

        /// <summary>
        /// Gets or sets the expand selection.
        /// </summary>
        /// <value>The expand selection.</value>
        public IEnumerable<string> ExpandSelection { get; set; }

        /// <summary>
        /// Gets or sets the nested nav property column.
        /// Its usually a nested expand.
        /// </summary>
        /// <value>The nested nav property.</value>
        public SelectedColumn NestedNavProperty { get; set; }
    }
}
