using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Expand selection option
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Provider.Contracts.Query.ExpandOption" />
    public class ExpandSelectedOption : ExpandOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExpandSelectedOption"/> class.
        /// </summary>
        /// <param name="expandItems">The expand items.</param>
        public ExpandSelectedOption(params ExpandOptionItem[] expandItems) : this((IEnumerable<ExpandOptionItem>)expandItems)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpandSelectedOption"/> class.
        /// </summary>
        /// <param name="expandItems">The expand items.</param>
        public ExpandSelectedOption(IEnumerable<ExpandOptionItem> expandItems) :
            base(expandItems.Select(n => BuildExpandValue(n)))
        {
        }


        private static string BuildExpandValue(ExpandOptionItem expandItem)
        {
            // Example: property "Owner" with selection ["Id","Name"] gives "Owner($select =
            // Id,Name)".
            if (expandItem.Selected?.Any() == true)
                return expandItem.Property + "($select = " + string.Join(",", expandItem.Selected) + ")";

            return expandItem.Property;
        }
    }
}
