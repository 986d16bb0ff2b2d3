/*
 * Holds one property reference taken from a filter, together with the operator and string constant
 * it was compared with and its declaring type.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Alerting;

public class CollectedValue
{
    public string Value { get; set; }
    public string PropertyName { get; set; }
    public IEdmStructuredType DeclaringType { get; set; }

    public FilterOperator Operator { get; set; }

    /// <summary>
    /// True when no declaring type was recorded.
    /// </summary>
    public bool IsDynamic => DeclaringType == null;

    public bool UnaryOperatorApplied { get; set; }

    public override string ToString() =>
        string.Format($"{{0}} Op: {{1}} Value: {{2}} Type: {{3}} UnaryOP: {{4}}", PropertyName, Operator, Value, DeclaringType?.FullTypeName() ?? "Unknown", UnaryOperatorApplied);
}
