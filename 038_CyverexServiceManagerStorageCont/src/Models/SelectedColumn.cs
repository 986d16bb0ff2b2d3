using System.Collections.Generic;

namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// A generated column from the query builder.
    /// </summary>
    public class SelectedColumn
    {
        /// <summary>
        /// All members start unset; References stays null until assigned.
        /// </summary>
        public SelectedColumn()
        {
        }

        /// <summary>
        /// Gets or sets the name of the selected column.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the property definition.
        /// </summary>
        /// <value>The property definition.</value>
        public PropDefinition PropDefinition { get; set; }

        /// <summary>
        /// Gets or sets the select clause item.
        /// </summary>
        /// <value>The select clause item.</value>
        public string SelectClauseItem { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether it is an expression that should not be resolved by <see cref="PropDefinition" />.
        /// </summary>
        /// <value><c>true</c> if this instance is an expression; otherwise, <c>false</c>.</value>
        public bool IsExpression { get; set; }

        /// <summary>
        /// Gets or sets the resulting name, in case of expression.
        /// </summary>
        /// <value>The name of the resulting.</value>
        public string ResultingName { get; set; }

        /// <summary>
        /// Gets or sets the navigation source.
        /// </summary>
        /// <value>The navigation source.</value>
        public string NavigationSource { get; set; }

        /// <summary>
        /// Gets or sets the name of the navigation nested. Those are usually from containment.
        /// </summary>
        /// <value>The name of the navigation nested.</value>
        public string NavigationNestedName { get; set; }

        /// <summary>
        /// Gets or sets the needed references for this column (if any).
        /// </summary>
        /// <value>The references.</value>
        public IEnumerable<Reference> References { get; set; }
    }
}
