using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Expand option
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.MultiValuedOption" />
    public class ExpandOption : MultiValuedOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExpandOption"/> class.
        /// </summary>
        /// <param name="values">The values.</param>
        public ExpandOption(params string[] values) : base("$expand", values)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpandOption"/> class.
        /// </summary>
        /// <param name="values">The values.</param>
        public ExpandOption(IEnumerable<string> values) : base("$expand", values)
        {
        }
    }
}
