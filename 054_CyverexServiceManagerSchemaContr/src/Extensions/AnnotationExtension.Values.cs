using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using System.Linq;
#nullable enable

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions
{
    public static partial class AnnotationExtension
    {
        /// <summary>
        /// Gets the annotation value as the carrier the schema API returns, tagged with the term's
        /// full name. Values no carrier holds (floating, dates, paths, ...) give null.
        /// </summary>
        public static annotationValue? GetValue(this IEdmVocabularyAnnotation edmAnnotation)
        {
            annotationValue? result = edmAnnotation.Value switch
            {
                IEdmBooleanConstantExpression boolValue => new annotationBoolValue { @bool = boolValue.Value },
                IEdmStringConstantExpression stringValue => new annotationStringValue { @string = stringValue.Value },
                IEdmIntegerConstantExpression intValue => new annotationIntValue { @int = intValue.Value },
                IEdmRecordExpression record => new annotationComplexValue { value = BuildRecordValue<complexValue>(record) },
                IEdmCollectionExpression collection when collection.Elements.All(a => a is IEdmRecordExpression) =>
                    new annotationComplexCollectionValue
                    {
                        values = collection.Elements.Cast<IEdmRecordExpression>().Select(BuildRecordValue<complexValue>).ToArray()
                    },
                _ => null
            };

            if (result != null)
            {
                result.term = edmAnnotation.Term.FullName();
            }

            return result;
        }

        /// <summary>
        /// Gets the annotation value as plain values: records become GraphObjects, collections
        /// arrays, constants their CLR values.
        /// </summary>
        public static object? GetSchemaAnnotationValue(this IEdmVocabularyAnnotation edmAnnotation)
        {
            return edmAnnotation.Value.BuildAnnotationValue<GraphObject>();
        }

        /// <summary>
        /// The reverse of <see cref="GetAnnotationExpression"/>. A collection of records gives an
        /// R[], a collection of strings (or an empty one) a string[], any other collection an
        /// object[]; enum members give their names, paths their segments joined by "/".
        /// </summary>
        public static object? BuildAnnotationValue<R>(this IEdmExpression? edmExpression) where R : GraphObject, new()
        {
            switch (edmExpression)
            {
                case IEdmRecordExpression record:
                    return BuildRecordValue<R>(record);
                case IEdmCollectionExpression collection:
                    var items = collection.Elements.Select(a => a.BuildAnnotationValue<R>()).ToArray();
                    if (items.Length > 0 && items.All(a => a is R))
                    {
                        return items.Cast<R>().ToArray();
                    }
                    if (items.All(a => a is string))
                    {
                        return items.Cast<string>().ToArray();
                    }
                    return items;
                case IEdmEnumMemberExpression enumMember:
                    return string.Join(" ", enumMember.EnumMembers.Select(a => a.Name));
                case IEdmPathExpression path:
                    return string.Join("/", path.PathSegments);
                case IEdmBooleanConstantExpression boolValue:
                    return boolValue.Value;
                case IEdmIntegerConstantExpression intValue:
                    return intValue.Value;
                case IEdmDecimalConstantExpression decimalValue:
                    return decimalValue.Value;
                case IEdmFloatingConstantExpression floatingValue:
                    return floatingValue.Value;
                case IEdmStringConstantExpression stringValue:
                    return stringValue.Value;
                case IEdmBinaryConstantExpression binaryValue:
                    return binaryValue.Value;
                case IEdmDateConstantExpression dateValue:
                    return dateValue.Value;
                case IEdmDateTimeOffsetConstantExpression dateTimeOffsetValue:
                    return dateTimeOffsetValue.Value;
                case IEdmGuidConstantExpression guidValue:
                    return guidValue.Value;
                case IEdmTimeOfDayConstantExpression timeOfDayValue:
                    return timeOfDayValue.Value;
                case IEdmDurationConstantExpression durationValue:
                    return durationValue.Value;
                default:
                    return null;
            }
        }
    }
}
#nullable restore
