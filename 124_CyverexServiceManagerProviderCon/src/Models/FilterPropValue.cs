using Microsoft.OData.Edm;
using Microsoft.Spatial;

namespace Cyverex.ServiceManager.Provider.Contracts.Models
{
    /// <summary>
    /// Defines a simple basic filter value holding
    /// property name - op - value - type
    /// </summary>
    public class FilterPropValue
    {
        /// <summary>
        /// Filter value
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string? Value { get; set; }

        /// <summary>
        /// Gets or sets the name of the property.
        /// </summary>
        /// <value>
        /// The name of the property.
        /// </value>
        public string PropertyName { get; set; }

        /// <summary>
        /// Gets or sets the type of the declaring.
        /// </summary>
        /// <value>
        /// The type of the declaring.
        /// </value>
        public IEdmStructuredType? DeclaringType { get; set; }

        /// <summary>
        /// Gets or sets the operator.
        /// </summary>
        public FilterOperator Operator { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is dynamic.
        /// </summary>
        public bool IsDynamic => DeclaringType == null;

        /// <summary>
        /// Apply unary operator on the value
        /// </summary>
        public bool UnaryOperatorApplied { get; set; }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString() =>
            $"{PropertyName} Op: {Operator} Value: {Value} Type: {DeclaringType?.FullTypeName() ?? "Unknown"} UnaryOP: {UnaryOperatorApplied}";
    }
}
