/*
 * Attaches annotations read from XML to the client's type and property descriptors. Each
 * XmlAnnotations block names a target path of the form "Type" or "Type/Property". Build splits
 * that path, resolves it through FindTarget against the lookup tables from AnnotationBuilder, and
 * converts every item into an ODataAnnotation added to the resolved element. Value conversion is a
 * type switch over the XML annotation classes; record annotations recurse into a second overload
 * that handles primitive record property kinds. The ignoreUnsupported flag decides whether
 * unsupported paths and unresolved targets are skipped or raise InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Client.OData.Schema.Annotations.Xml;
using Microsoft.OData.Edm;

namespace Cyverex.Graph.Client.OData.Schema
{
    internal sealed class CustomAnnotationBuilder : AnnotationBuilder
    {
        /// <summary>
        /// Blocks that Build processes in array order, held as passed to the constructor.
        /// </summary>
        private readonly XmlAnnotations[] _customAnnotations;

        internal CustomAnnotationBuilder(XmlAnnotations[] customAnnotations, IDictionary<string, ODataTypeDescriptor> allTypes, IDictionary<string, Dictionary<string, ODataPropertyDescriptor>> propertiesByType) :
            base(allTypes, propertiesByType)
        {
            ExceptionHelper.CheckArgumentNotNull(customAnnotations, nameof(customAnnotations));

            _customAnnotations = customAnnotations;
        }

        /// <summary>
        /// Blocks with no items are skipped before their target is parsed, so an empty block never
        /// causes a lookup error even if its target is invalid. Unsupported value kinds throw
        /// NotSupportedException whatever ignoreUnsupported is set to.
        /// </summary>
        internal void Build(bool ignoreUnsupported)
        {
            var splitChar = new char[] { '/' };

            foreach (var xmlAnnotations in _customAnnotations)
            {
                if (xmlAnnotations.Items == null || xmlAnnotations.Items.Length == 0)
                {
                    continue;
                }

                // RemoveEmptyEntries drops leading, trailing and doubled slashes:
                // "NS.User/displayName" gives ["NS.User", "displayName"], and "/NS.User/" gives
                // ["NS.User"].
                var targetSplit = xmlAnnotations.Target.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);

                // Only one or two segments are understood. "NS.User/address/city" has three
                // segments and is rejected here rather than looked up.
                if (targetSplit.Length > 2)
                {
                    Log.ExtendedDebug("Custom annotation target is not supported: {0}", xmlAnnotations.Target);

                    if (!ignoreUnsupported)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                Strings.UnsupportedAnnotationTargetTypeError,
                                xmlAnnotations.Target));
                    }

                    continue;
                }

                // The flag is inverted: when unsupported input is ignored, a missing type or
                // property yields null instead of an exception.
                var target = this.FindTarget(targetSplit[0], targetSplit.Length > 1 ? targetSplit[1] : null, !ignoreUnsupported);

                // Null only occurs when ignoreUnsupported is true, and the block's annotations are
                // then dropped.
                if (target == null)
                {
                    continue;
                }

                // Items are converted and added one at a time. A NotSupportedException partway
                // through therefore leaves earlier items, from this block and earlier blocks,
                // already attached.
                foreach (var xmlAnnotation in xmlAnnotations.Items)
                {
                    var annotation = CreateAnnotation(xmlAnnotation);
                    target.AddAnnotation(annotation);
                }
            }
        }

        /// <summary>
        /// Unlike FindTargetByEdm, the type name here is the literal first path segment, and it is
        /// used as the key for both the type table and the property table.
        /// </summary>
        private ODataSchemaElement FindTarget(string typeName, string propertyName, bool throwIfNotFound)
        {
            ODataTypeDescriptor type;
            if (!_allTypes.TryGetValue(typeName, out type))
            {
                Log.ExtendedDebug("Type not found {0}.", typeName);

                if (!throwIfNotFound)
                {
                    return null;
                }

                throw new InvalidOperationException(string.Format(Strings.TypeNotFoundError, typeName));
            }

            // A missing, empty or whitespace-only property segment selects the type itself, so
            // "NS.User/ " resolves to the type.
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return type;
            }

            Dictionary<string, ODataPropertyDescriptor> propertiesByName;
            // The type was found in _allTypes but can still be absent from _propertiesByType; this
            // case reuses the type-not-found message.
            if (!_propertiesByType.TryGetValue(typeName, out propertiesByName))
            {
                Log.ExtendedDebug("Type not found {0}.", typeName);

                if (!throwIfNotFound)
                {
                    return null;
                }

                throw new InvalidOperationException(string.Format(Strings.TypeNotFoundError, typeName));
            }

            ODataPropertyDescriptor property;
            if (!propertiesByName.TryGetValue(propertyName, out property))
            {
                Log.ExtendedDebug("Property not found {0}.", propertyName);

                if (!throwIfNotFound)
                {
                    return null;
                }

                throw new InvalidOperationException(string.Format(Strings.PropertyNotFoundError, propertyName));
            }

            return property;
        }

        /// <summary>
        /// Only the term is set, as Name. Namespace stays null, so the annotation's FullName is
        /// just the term.
        /// </summary>
        private static ODataAnnotation CreateAnnotation(XmlAnnotation xmlAnnotation)
        {
            return new ODataAnnotation()
            {
                Name = xmlAnnotation.Term,
                Value = BuildODataAnnotationValue(xmlAnnotation)
            };
        }

        /// <summary>
        /// Each branch unwraps the typed Value of one XML annotation class into the matching
        /// ODataAnnotation value class; the first matching is-check wins.
        /// </summary>
        private static ODataAnnotationValue BuildODataAnnotationValue(XmlAnnotation xmlAnnotation)
        {
            ODataAnnotationValue odataAnnotationValue = null;
            if (xmlAnnotation is XmlBinaryAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationBinaryValue(((XmlBinaryAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlBooleanAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationBoolValue(((XmlBooleanAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlDateTimeOffsetAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationDateTimeValue(((XmlDateTimeOffsetAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlDecimalAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationDecimalValue(((XmlDecimalAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlDoubleAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationDoubleValue(((XmlDoubleAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlGuidAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationGuidValue(((XmlGuidAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlIntAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationIntegerValue(((XmlIntAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlStringAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationStringValue(((XmlStringAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlTimeSpanAnnotation)
            {
                odataAnnotationValue = new ODataAnnotationTimeSpanValue(((XmlTimeSpanAnnotation)xmlAnnotation).Value);
            }
            else if (xmlAnnotation is XmlRecordAnnotation)
            {
                // Each record entry becomes a named property whose value comes from the
                // record-value overload. The record value stores entries in a case-insensitive
                // dictionary using Add, so two entries whose names differ only by case throw
                // ArgumentException.
                List<ODataAnnotationRecordValueProperty> properties = new List<ODataAnnotationRecordValueProperty>();
                foreach (var record in ((XmlRecordAnnotation)xmlAnnotation).Records)
                {
                    var recordValueProperty = new ODataAnnotationRecordValueProperty()
                    {
                        Name = record.Property,
                        Value = BuildODataAnnotationValue(record)
                    };
                    properties.Add(recordValueProperty);
                }

                odataAnnotationValue = new ODataAnnotationRecordValue(properties);
            }
            else
            {
                // Any XML annotation class without a branch above aborts Build with this
                // exception.
                throw new NotSupportedException();
            }

            return odataAnnotationValue;
        }

        /// <summary>
        /// Record entries are matched by the generic value interface they implement. Only the eight
        /// primitive kinds below are converted; any other value kind reaches the
        /// NotSupportedException.
        /// </summary>
        private static ODataAnnotationValue BuildODataAnnotationValue(XmlAnnotationRecordValue xmlRecordValue)
        {
            if (xmlRecordValue is IXmlAnnotationRecordValue<bool>)
            {
                return new ODataAnnotationBoolValue(((IXmlAnnotationRecordValue<bool>)xmlRecordValue).Value);
            }
            else if (xmlRecordValue is IXmlAnnotationRecordValue<string>)
            {
                return new ODataAnnotationStringValue(((IXmlAnnotationRecordValue<string>)xmlRecordValue).Value);
            }
            else if (xmlRecordValue is IXmlAnnotationRecordValue<int>)
            {
                return new ODataAnnotationIntegerValue(((IXmlAnnotationRecordValue<int>)xmlRecordValue).Value);
            }
            else if (xmlRecordValue is IXmlAnnotationRecordValue<decimal>)
            {
                return new ODataAnnotationDecimalValue(((IXmlAnnotationRecordValue<decimal>)xmlRecordValue).Value);
            }
            else if (xmlRecordValue is IXmlAnnotationRecordValue<double>)
            {
                return new ODataAnnotationDoubleValue(((IXmlAnnotationRecordValue<double>)xmlRecordValue).Value);
            }
            else if (xmlRecordValue is IXmlAnnotationRecordValue<Guid>)
            {
                return new ODataAnnotationGuidValue(((IXmlAnnotationRecordValue<Guid>)xmlRecordValue).Value);
            }
            else if (xmlRecordValue is IXmlAnnotationRecordValue<DateTimeOffset>)
            {
                return new ODataAnnotationDateTimeValue(((IXmlAnnotationRecordValue<DateTimeOffset>)xmlRecordValue).Value);
            }
            else if (xmlRecordValue is IXmlAnnotationRecordValue<TimeSpan>)
            {
                return new ODataAnnotationTimeSpanValue(((IXmlAnnotationRecordValue<TimeSpan>)xmlRecordValue).Value);
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}
