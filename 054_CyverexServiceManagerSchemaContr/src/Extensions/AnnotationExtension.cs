/*
 * Links OData EDM vocabulary annotations to plain values, and names the element an annotation
 * targets with a string key. GetAnnotationExpression turns a .NET value into an IEdmExpression. It
 * tries ConvertPrimitiveValue first, then turns GraphObject properties into a record expression,
 * then converts collections element by element through the same method. BuildRecordValue works the
 * other way: it fills a new GraphObject from a record expression by calling BuildAnnotationValue
 * on each property value. GetTarget and GetAnnotationTarget both build "Type/Property" style keys.
 * GetTarget lets the qualifier replace a schema type's name, while GetAnnotationTarget adds an
 * operation's parameter types, formatted by PrintString.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
#nullable enable

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions
{
    public static partial class AnnotationExtension
    {
        /// <summary>
        /// Builds the key from the annotation's target. For a schema type it uses the qualifier if
        /// there is one, else the full type name. Operations always use their full name and ignore
        /// the qualifier. For a property Name declared on NS.Person, a null qualifier gives
        /// "NS.Person/Name" and qualifier "Q" gives "Q/Name". Any other kind of target gives null.
        /// </summary>
        public static string? GetTarget(this IEdmVocabularyAnnotation edmAnnotation)
        {
            if (edmAnnotation.Target is IEdmSchemaType schemaType)
            {
                return edmAnnotation.Qualifier ?? schemaType.FullTypeName();
            }

            if (edmAnnotation.Target is IEdmOperation operation)
            {
                return operation.FullName();
            }

            if (edmAnnotation.Target is IEdmProperty property)
            {
                if (edmAnnotation.Qualifier != null)
                {
                    return edmAnnotation.Qualifier + "/" + property.Name;
                }

                // If the property has no declaring type and no qualifier, only its bare name is
                // returned.
                if (property.DeclaringType != null)
                {
                    return property.DeclaringType.FullTypeName() + "/" + property.Name;
                }

                return property.Name;
            }

            return null;
        }

        /// <summary>
        /// Gets an <see cref="IEdmExpression"/> object expressing the given annotation <paramref name="value"/>.
        /// </summary>
        /// <param name="value">The annotation value to be expressed.</param>
        /// <returns>
        /// Returns an <see cref="IEdmExpression"/> object expressing the given annotation <paramref name="value"/>.
        /// </returns>
        public static IEdmExpression? GetAnnotationExpression(this object value)
        {
            // A null value gives no expression rather than a null constant, so callers can skip
            // it.
            if (value == null)
            {
                return null;
            }

            // Primitives are checked first. Otherwise a byte[], which is an IList, would fall
            // through to the list branch and become a collection instead of one binary constant.
            var edmConstant = ConvertPrimitiveValue(value);
            if (edmConstant != null)
            {
                return edmConstant;
            }

            var complexValue = value as GraphObject;
            if (complexValue != null)
            {
                var properties = new List<EdmPropertyConstructor>();
                foreach (var propertyValue in complexValue.Properties)
                {
                    // A property whose value yields no expression, because it is null or of an
                    // unsupported type, is left out of the record.
                    var propertyExpression = propertyValue.Value.GetAnnotationExpression();
                    if (propertyExpression != null)
                    {
                        properties.Add(new EdmPropertyConstructor(propertyValue.Key, propertyExpression));
                    }
                }

                return new EdmRecordExpression(properties);
            }

            // Each GraphObject in the sequence is converted in order by this same method, so
            // records can nest inside collections.
            if (value is IEnumerable<GraphObject> complexItems)
            {
                return new EdmCollectionExpression(complexItems.Select(a => a.GetAnnotationExpression()).ToArray());
            }

            // Handles lists that are not GraphObject sequences, such as a List<int>.
            // OfType<object> drops null entries before each remaining element is converted.
            if (value is IList values)
            {
                return new EdmCollectionExpression(values.OfType<object>().Select(a => a.GetAnnotationExpression()).ToArray());
            }

            // Values that are not primitive, not a GraphObject and not a list, such as a
            // dictionary, give null.
            return null;
        }

        /// <summary>
        /// For an operation with parameters, the key includes their types formatted by PrintString.
        /// For example, a function NS.Fn with one collection-of-Int32 parameter gives
        /// "NS.Fn(Collection(Int32))". Without parameters it is just "NS.Fn". Schema types give
        /// their full name, and other annotatables give null.
        /// </summary>
        public static string? GetAnnotationTarget(this IEdmVocabularyAnnotatable annotable, string? qualifier = null)
        {
            if (annotable is IEdmOperation operation)
            {
                return operation.Parameters.Any() ? operation.FullName() + "(" + string.Join(", ", operation.Parameters.Select(a => PrintString(a.Type))) + ")" : operation.FullName();
            }
            else if (annotable is IEdmSchemaType schemaType)
            {
                return schemaType.FullTypeName();
            }
            else if (annotable is IEdmProperty edmProperty)
            {
                // Unlike GetTarget, an empty qualifier here counts as absent, so the declaring
                // type's full name is used instead.
                var qualifierOrType = !string.IsNullOrEmpty(qualifier) ? qualifier : edmProperty.DeclaringType.FullTypeName();
                if (!string.IsNullOrEmpty(qualifierOrType))
                {
                    return qualifierOrType + "/" + edmProperty.Name;
                }
                else
                {
                    return edmProperty.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a fresh R and sets each record property from its converted value. Nested values
        /// are built with the same type argument R.
        /// </summary>
        private static R BuildRecordValue<R>(IEdmRecordExpression edmExpression) where R : GraphObject, new()
        {
            var graphObject = new R();
            foreach (var recordProperty in edmExpression.Properties)
            {
                graphObject.Set(recordProperty.Name, recordProperty.Value.BuildAnnotationValue<R>(), false);
            }

            return graphObject;
        }

        /// <summary>
        /// Maps CLR primitives to EDM constants. Every integer width becomes an EdmIntegerConstant,
        /// and float and double both become an EdmFloatingConstant. An unmatched type returns null,
        /// which lets GetAnnotationExpression go on to try records and collections.
        /// </summary>
        internal static IEdmExpression? ConvertPrimitiveValue(object primitiveValue)
        {
            if (primitiveValue is bool booleanValue)
            {
                return new EdmBooleanConstant(booleanValue);
            }
            else if (primitiveValue is byte byteValue)
            {
                return new EdmIntegerConstant(byteValue);
            }
            else if (primitiveValue is sbyte sbyteValue)
            {
                return new EdmIntegerConstant(sbyteValue);
            }
            else if (primitiveValue is short shortValue)
            {
                return new EdmIntegerConstant(shortValue);
            }
            else if (primitiveValue is int intValue)
            {
                return new EdmIntegerConstant(intValue);
            }
            else if (primitiveValue is long longValue)
            {
                return new EdmIntegerConstant(longValue);
            }
            else if (primitiveValue is decimal decimalValue)
            {
                return new EdmDecimalConstant(decimalValue);
            }
            else if (primitiveValue is float floatValue)
            {
                return new EdmFloatingConstant(floatValue);
            }
            else if (primitiveValue is double doubleValue)
            {
                return new EdmFloatingConstant(doubleValue);
            }
            else if (primitiveValue is string stringValue)
            {
                return new EdmStringConstant(stringValue);
            }
            else if (primitiveValue is byte[] binaryValue)
            {
                return new EdmBinaryConstant(binaryValue);
            }
            else if (primitiveValue is Date dateValue)
            {
                return new EdmDateConstant(dateValue);
            }
            else if (primitiveValue is DateTimeOffset dateTimeOffset)
            {
#pragma warning disable CS0618 // Type or member is obsolete
                return new EdmDateTimeOffsetConstant(dateTimeOffset);
#pragma warning restore CS0618 // Type or member is obsolete
            }
            else if (primitiveValue is Guid guidValue)
            {
                return new EdmGuidConstant(guidValue);
            }
            else if (primitiveValue is TimeOfDay timeOfDayValue)
            {
                return new EdmTimeOfDayConstant(timeOfDayValue);
            }
            else if (primitiveValue is TimeSpan timeSpanValue)
            {
                return new EdmDurationConstant(timeSpanValue);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A primitive prints its short qualified name. A collection of primitives prints
        /// "Collection(" plus the unqualified element name, such as "Collection(Int32)".
        /// Collections of non-primitive types, and every other type, fall back to the full name.
        /// </summary>
        internal static string? PrintString(IEdmTypeReference type)
        {
            if (type.IsPrimitive())
            {
                return type.ShortQualifiedName();
            }
            else if (type.IsCollection())
            {
                if (type.Definition.AsElementType() is not IEdmPrimitiveType elementType)
                {
                    return type.FullName();
                }

                return "Collection(" + elementType.Name + ")";
            }
            else
            {
                return type.FullName();
            }
        }
    }
}
#nullable restore
