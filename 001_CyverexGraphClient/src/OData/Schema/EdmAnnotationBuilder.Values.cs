using System;
using System.Linq;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.Graph.Client.OData.Schema
{
    /// <summary>
    /// Turns the expression of a vocabulary annotation into the annotation value model.
    /// </summary>
    internal sealed partial class EdmAnnotationBuilder
    {
        private static ODataAnnotationValue BuildODataAnnotationValue(IEdmExpression expression)
        {
            switch (expression.ExpressionKind)
            {
                case EdmExpressionKind.BinaryConstant:
                    return new ODataAnnotationBinaryValue(((IEdmBinaryConstantExpression)expression).Value);
                case EdmExpressionKind.BooleanConstant:
                    return new ODataAnnotationBoolValue(((IEdmBooleanConstantExpression)expression).Value);
                case EdmExpressionKind.DateTimeOffsetConstant:
                    return new ODataAnnotationDateTimeValue(((IEdmDateTimeOffsetConstantExpression)expression).Value);
                case EdmExpressionKind.DecimalConstant:
                    return new ODataAnnotationDecimalValue(((IEdmDecimalConstantExpression)expression).Value);
                case EdmExpressionKind.FloatingConstant:
                    return new ODataAnnotationDoubleValue(((IEdmFloatingConstantExpression)expression).Value);
                case EdmExpressionKind.GuidConstant:
                    return new ODataAnnotationGuidValue(((IEdmGuidConstantExpression)expression).Value);
                case EdmExpressionKind.IntegerConstant:
                    return new ODataAnnotationIntegerValue(((IEdmIntegerConstantExpression)expression).Value);
                case EdmExpressionKind.StringConstant:
                    return new ODataAnnotationStringValue(((IEdmStringConstantExpression)expression).Value);
                case EdmExpressionKind.DurationConstant:
                    return new ODataAnnotationTimeSpanValue(((IEdmDurationConstantExpression)expression).Value);
                case EdmExpressionKind.DateConstant:
                    return new ODataAnnotationDateValue(((IEdmDateConstantExpression)expression).Value);
                case EdmExpressionKind.EnumMember:
                    return new ODataAnnotationEnumValue(((IEdmEnumMemberExpression)expression).EnumMembers.Select(
                        m => new ODataEnumMember { Name = m.Name, Value = m.Value.Value }));
                case EdmExpressionKind.Path:
                    return new ODataAnnotationPathValue(string.Join("/", ((IEdmPathExpression)expression).PathSegments));
                case EdmExpressionKind.PropertyPath:
                    return new ODataAnnotationPropertyPath(string.Join("/", ((IEdmPathExpression)expression).PathSegments));
                case EdmExpressionKind.NavigationPropertyPath:
                    return new ODataAnnotationNavigationPropertyPath(string.Join("/", ((IEdmPathExpression)expression).PathSegments));
                case EdmExpressionKind.Collection:
                    return new ODataAnnotationCollectionValue(((IEdmCollectionExpression)expression).Elements.Select(BuildODataAnnotationValue));
                case EdmExpressionKind.Record:
                    return new ODataAnnotationRecordValue(((IEdmRecordExpression)expression).Properties.Select(
                        p => new ODataAnnotationRecordValueProperty(p.Name, BuildODataAnnotationValue(p.Value))));
                case EdmExpressionKind.Null:
                    return ODataAnnotationNullValue.Instance;
                default:
                    throw new NotSupportedException(expression.ExpressionKind.ToString());
            }
        }
    }
}
