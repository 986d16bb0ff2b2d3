/*
 * Builds the $select option; MultiValuedOption drops duplicate names and joins the rest with
 * commas.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public class SelectOption : MultiValuedOption
    {
        public SelectOption(params string[] values)
            : base("$select", values)
        {
        }

        public SelectOption(IEnumerable<string> values)
            : base("$select", values)
        {
        }
    }
}
