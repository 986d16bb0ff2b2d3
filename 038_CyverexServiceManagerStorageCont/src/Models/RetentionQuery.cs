using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a retention DML query to perform.
    /// </summary>
    /// <seealso cref="object"/>
    public class RetentionQuery
    {
        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>The items.</value>
        public IEnumerable<RetentionQueryItem> Items { get; set; }

        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        /// <value>The action.</value>
        public retentionAction Action { get; set; }
    }
}
