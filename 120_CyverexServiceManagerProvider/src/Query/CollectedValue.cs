/*
 * Holds one property comparison: the property name, its declaring EDM structured type, the filter
 * operator and the value as text, with ToString giving a readable summary.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class CollectedValue
    {
        public string Value { get; set; }

        public string PropertyName { get; set; }

        public IEdmStructuredType DeclaringType { get; set; }

        public FilterOperator Operator { get; set; }

        /// <summary>
        /// A property with no declaring type counts as dynamic, so a null DeclaringType carries
        /// meaning here.
        /// </summary>
        public bool IsDynamic => DeclaringType == null;
        public bool UnaryOperatorApplied { get; set; }

        public override string ToString()
        {
            var message = "{0} Op: {1} Value: {2} Type: {3} " +
                          "UnaryOP: {4}";
            return string.Format(message, PropertyName, Operator, Value, DeclaringType?.FullTypeName() ?? "Unknown",
                UnaryOperatorApplied);
        }
    }
}
