using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.OData.Admin.Contracts.Model.Annotations
{
    /// <summary>
    /// The values a property may take.
    /// </summary>
    public class possibleValues
    {
        public possibleValues(IEnumerable<string> values)
            : this(values.Select(possibleValueItem.Create).ToArray())
        {
        }

        public possibleValues(possibleValueItem[] values)
        {
            Values = values;
        }

        public possibleValueItem[] Values { get; set; }
    }

    public class possibleValueItem
    {
        public string Value { get; set; }

        public static possibleValueItem Create(string value)
        {
            return new possibleValueItem { Value = value };
        }
    }

    /// <summary>
    /// A structured possible value; its fields are dynamic properties.
    /// </summary>
    public class possibleValue
    {
        public IDictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();
    }
}
