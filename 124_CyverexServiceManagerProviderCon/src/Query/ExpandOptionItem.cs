using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Expand options item
    /// </summary>
    public class ExpandOptionItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExpandOptionItem"/> class.
        /// </summary>
        /// <param name="navProperty">The nav property.</param>
        /// <param name="selected">The selected.</param>
        public ExpandOptionItem(string navProperty, params string[] selected) : this(navProperty, (IEnumerable<string>)selected)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpandOptionItem"/> class.
        /// </summary>
        /// <param name="navProperty">The nav property.</param>
        /// <param name="selected">The selected.</param>
        public ExpandOptionItem(string navProperty, IEnumerable<string>? selected)
        {
            // A null or empty selection makes ExpandSelectedOption emit the bare property name.
            Property = navProperty;
            Selected = selected;
        }

        /// <summary>
        /// Gets or sets the property.
        /// </summary>
        /// <value>
        /// The property.
        /// </value>
        public string Property { get; set; }

        /// <summary>
        /// Gets or sets the select.
        /// </summary>
        /// <value>
        /// The select.
        /// </value>
        public IEnumerable<string>? Selected { get; set; }
    }
}
