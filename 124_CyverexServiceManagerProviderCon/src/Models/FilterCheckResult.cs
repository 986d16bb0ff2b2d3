using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts.Models
{
    /// <summary>
    /// Contains filter " " value result
    /// </summary>
    public class FilterCheckResult
    {
        /// <summary>
        /// Gets or sets the values.
        /// </summary>
        /// <value>
        /// The values.
        /// </value>
        public IEnumerable<FilterPropValue> Values { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the query depends on runtime query
        /// which determines the result
        /// </summary>
        /// <value>
        ///   <c>true</c> if [runtime query supported]; otherwise, <c>false</c>.
        /// </value>
        public bool RuntimeQuerySupported { get; set; }

        /// <summary>
        /// Gets or sets the translated (optional) filter output
        /// </summary>
        /// <value>
        /// The text of the translated filter.
        /// </value>
        public string? FilterText { get; set; }
    }
}
