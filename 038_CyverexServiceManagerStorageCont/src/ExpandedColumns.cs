using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes a set of columns that belong to the same expand scope.
    /// </summary>
    /// <seealso cref="object"/>
    public class ExpandedColumns
    {
        /// <summary>
        /// Gets or sets the scope path.
        /// </summary>
        /// <value>The scope path.</value>
        public string Scope { get; set; }

        /// <summary>
        /// Gets or sets the scope source.
        /// </summary>
        /// <value>The scope source.</value>
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets the name of the scope key column.
        /// </summary>
        /// <value>The name of the scope key column.</value>
        public string ScopeKeyColumn { get; set; }

        /// <summary>
        /// Gets or sets the expressions.
        /// </summary>
        /// <value>The expressions.</value>
        public IEnumerable<string> Expressions { get; set; }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public IEnumerable<PropDefinition> Properties { get; set; }
    }
}
