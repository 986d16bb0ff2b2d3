/*
 * Translates values between Active Directory LDAP attributes and GraphObject properties exposed
 * through OData. The conversion is chosen by the schema attribute's syntax and by whether the
 * attribute is single-valued. Reading goes through Convert, which calls ConvertAdProperty and then
 * runs any presenters registered for the attribute to fill derived OData properties. Writing goes
 * through ConvertGraphProperty, which turns a graph value into an LDAP modification of string or
 * byte values. The constructor fills three case-insensitive lookup tables, which the other methods
 * only read: OData-to-AD names, per-attribute presenters, and custom type rules that take
 * precedence over syntax-based conversion.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Converters
{
    /// <summary>
    /// Keeps no per-call state; its lookup tables are written only by the constructor, through
    /// AddMap and AddCustomODataAttribute.
    /// </summary>
    internal sealed class PropertyConverter : IPropertyConverter
    {
        private readonly ILog logger;
        /// <summary>
        /// Maps OData property names to AD attribute names and is filled by AddMap; with the
        /// constructor's entries, both "id" and "ID" resolve to "objectGuid".
        /// </summary>
        private readonly Dictionary<string, string> oDataToAd = new(StringComparer.OrdinalIgnoreCase);
        // We need this function very fast so we use dictionaries
        private readonly Dictionary<string, Dictionary<string, Func<DirectoryAttribute, GraphObject?, object?>?>> adToODataPresenters = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Attributes listed here bypass the syntax switch in ConvertAdProperty and report their
        /// own EDM type through GetCustomTypeReference.
        /// </summary>
        private readonly Dictionary<string, CustomODataMappingRule> adToCustomTypes = new(StringComparer.OrdinalIgnoreCase);


        public PropertyConverter(ILog logger)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.logger = logger;
            // The presenter formats the GUID as a string, so an object read from AD also gets an
            // "id" property next to its raw objectGuid value; a missing GUID gives a null id.
            AddMap("objectGuid", "id",
                (adAttribute, go) => adAttribute?.GetGuidValue()?.ToString());
            // objectType is derived by mapping the AD class name through EdmModelBuilder; a null
            // class string returns null without calling the lookup.
            AddMap("objectClass", "objectType",
                (adAttribute, go) =>
                {
                    var adObjectClassName = adAttribute?.GetStringValue();
                    if (adObjectClassName == null)
                    {
                        return null;
                    }
                    return EdmModelBuilder.GetODataTypeByAd(adObjectClassName);
                });
            // Both GUID attributes are exposed as nullable Edm.Guid and read as Guid values by
            // these getters instead of going through the syntax switch.
            AddCustomODataAttribute("objectGuid", EdmCoreModel.Instance.GetGuid(true), (da) => da?.GetGuidValue());
            AddCustomODataAttribute("parentGUID", EdmCoreModel.Instance.GetGuid(true), (da) => da?.GetGuidValue());
        }

        /// <summary>
        /// Returns the AD attribute name behind an OData property, or null when the property has no
        /// mapping; the lookup ignores case.
        /// </summary>
        public string? GetMappedProperty(string oDataProperty)
        {
            EnsureArg.IsNotNull(oDataProperty, nameof(oDataProperty));

            oDataToAd.TryGetValue(oDataProperty, out var result);
            return result;
        }
        /// <summary>
        /// The converted value is stored under the schema's LDAP display name first. Each presenter
        /// registered for the attribute then receives the same DirectoryAttribute and the graph
        /// object that already holds that value, and writes its own derived property.
        /// </summary>
        public void Convert(GraphObject graphObject, DirectoryAttribute? adAttribute, AdSchemaAttribute schemaAttribute)
        {
            var value = ConvertAdProperty(schemaAttribute, adAttribute);
            graphObject.Set(schemaAttribute.LdapDisplayName, value, true);
            // Presenters are looked up by the DirectoryAttribute's own Name, not by the schema
            // display name, so the match depends on the name the server returned; the lookup
            // ignores case.
            if (adToODataPresenters.TryGetValue(adAttribute!.Name, out var keyValuePairs)
                    && keyValuePairs != null)
            {
                foreach (var keyValueProperty in keyValuePairs)
                {
                    // A null presenter entry yields null, and that null is still written to the
                    // property.
                    value = keyValueProperty.Value?.Invoke(adAttribute, graphObject);
                    graphObject.Set(keyValueProperty.Key, value);
                }
            }
        }

        /// <summary>
        /// Builds one DirectoryAttributeModification for the attribute and appends it to
        /// adAttributes, rendering each syntax in the LDAP string or byte form that
        /// ConvertAdProperty reads back. An unsupported syntax throws NotSupportedException before
        /// anything is added.
        /// </summary>
        public void ConvertGraphProperty(AdSchemaAttribute schemaAttribute,
                GraphObject graphObject, DirectoryAttributeModificationCollection adAttributes)
        {
            var isSinglevalued = schemaAttribute.IsSingleValued;
            _ = schemaAttribute.Link;
            DirectoryAttributeModification attribute = new()
            {
                Name = schemaAttribute.LdapDisplayName.UnEscapeLdapName()
            };
            // A property that IsNullValue reports as null becomes a Delete with no values, which
            // clears the attribute instead of writing an empty value.
            if (graphObject.IsNullValue(schemaAttribute.LdapDisplayName))
            {
                attribute.Operation = DirectoryAttributeOperation.Delete;
                adAttributes.Add(attribute);
                return;
            }
            switch (schemaAttribute.Syntax)
            {
                case ActiveDirectorySyntax.CaseExactString:
                case ActiveDirectorySyntax.CaseIgnoreString:
                case ActiveDirectorySyntax.NumericString:
                case ActiveDirectorySyntax.DirectoryString:
                case ActiveDirectorySyntax.Oid:
                case ActiveDirectorySyntax.IA5String:
                case ActiveDirectorySyntax.PrintableString:
                case ActiveDirectorySyntax.PresentationAddress:
                    {
                        if (isSinglevalued)
                        {
                            attribute.Add(graphObject.Get<string?>(schemaAttribute.LdapDisplayName, null)!);
                        }
                        else
                        {
                            // OfType drops the non-string elements of the stored object array, so
                            // a mixed array writes only its strings.
                            attribute.AddRange(graphObject.Get<object[]?>(schemaAttribute.LdapDisplayName, null)!.OfType<string>().ToArray());
                        }
                    }
                    break;
                case ActiveDirectorySyntax.OctetString:
                case ActiveDirectorySyntax.SecurityDescriptor:
                case ActiveDirectorySyntax.Sid:
                case ActiveDirectorySyntax.ReplicaLink:
                    {
                        if (isSinglevalued)
                        {
                            var value = graphObject.Get(schemaAttribute.LdapDisplayName);
                            // A Guid stored here, such as one produced by the objectGuid custom
                            // rule, is turned back into its 16-byte form through Guid.ToByteArray;
                            // any other value that is not a byte[] becomes a null entry through
                            // the as cast.
                            if (value is Guid g)
                            {
                                value = g.ToByteArray();
                            }
                            attribute.Add(value as byte[]);
                        }
                        else
                        {
                            attribute.AddRange(graphObject.Get<byte[]?[]?>(schemaAttribute.LdapDisplayName, null)!);
                        }
                    }
                    break;
                case ActiveDirectorySyntax.Int:
                case ActiveDirectorySyntax.Enumeration:
                    {
                        if (isSinglevalued)
                        {
                            // Values are written as decimal strings, so 512 becomes "512"; a
                            // missing single value falls back to 0.
                            attribute.Add(graphObject.Get<int>(schemaAttribute.LdapDisplayName, 0).ToString());
                        }
                        else
                        {
                            attribute.AddRange(graphObject.Get<int[]?>(schemaAttribute.LdapDisplayName, null)!.Select(a => a.ToString()).ToArray());
                        }
                    }
                    break;
                case ActiveDirectorySyntax.Int64:
                    {
                        if (isSinglevalued)
                        {
                            attribute.Add(graphObject.Get<long>(schemaAttribute.LdapDisplayName, 0).ToString());
                        }
                        else
                        {
                            attribute.AddRange(graphObject.Get<long[]?>(schemaAttribute.LdapDisplayName, null)!.Select(a => a.ToString()).ToArray());
                        }
                    }
                    break;
                case ActiveDirectorySyntax.Bool:
                    // Boolean syntax is written as one value even when the schema marks the
                    // attribute multi-valued. It uses LDAP's uppercase TRUE/FALSE, and a missing
                    // value writes FALSE.
                    attribute.Add(graphObject.Get<bool>(schemaAttribute.LdapDisplayName, false) ? "TRUE" : "FALSE");
                    break;
                case ActiveDirectorySyntax.GeneralizedTime:
                    {
                        if (isSinglevalued)
                        {
                            // A missing value falls back to default(DateTimeOffset), which is
                            // written as "00010101000000.0Z".
                            attribute.Add(GeneralizedDateTimeOffsetToString(graphObject.Get<DateTimeOffset>(
                                schemaAttribute.LdapDisplayName, default)));
                        }
                        else
                        {
                            attribute.AddRange(graphObject.Get<DateTimeOffset[]?>(schemaAttribute.LdapDisplayName, null)
                                ?.Select(GeneralizedDateTimeOffsetToString).ToArray()!);
                        }
                    }
                    break;
                case ActiveDirectorySyntax.UtcTime:
                    {
                        if (isSinglevalued)
                        {
                            // UTC-time values keep the clock reading at their own offset and
                            // append that offset, whereas generalized time converts to UTC first.
                            attribute.Add(UtcDateTimeOffsetToString(graphObject.Get<DateTimeOffset>(
                                schemaAttribute.LdapDisplayName, default)));
                        }
                        else
                        {
                            attribute.AddRange(graphObject.Get<DateTimeOffset[]?>(schemaAttribute.LdapDisplayName, null)
                                ?.Select(UtcDateTimeOffsetToString).ToArray()!);
                        }
                    }
                    break;
                case ActiveDirectorySyntax.DNWithBinary:
                case ActiveDirectorySyntax.DNWithString:
                    {
                        var value = graphObject.Get(schemaAttribute.LdapDisplayName);
                        if (isSinglevalued)
                        {
                            // A compound value may be stored as a raw string or as a GraphObject,
                            // from which GetDNFromCompoundLink rebuilds the compound DN.
                            attribute.Add(GetCompoundDN(value)!);
                        }
                        else
                        {
                            attribute.AddRange(GetCompoundDNs(value!));
                        }
                    }
                    break;
                case ActiveDirectorySyntax.DN:
                case ActiveDirectorySyntax.AccessPointDN:
                    {
                        var value = graphObject.Get(schemaAttribute.LdapDisplayName);
                        if (isSinglevalued)
                        {
                            // A link may be a plain DN string or a linked GraphObject whose
                            // distinguishedName property supplies the DN.
                            attribute.Add(GetObjectDn(value!)!);
                        }
                        else
                        {
                            attribute.AddRange(GetObjectsDn(value!));
                        }
                    }
                    break;
                case ActiveDirectorySyntax.ORName:
                    {
                        var value = graphObject.Get(schemaAttribute.LdapDisplayName);
                        if (isSinglevalued)
                        {
                            // ORName values are written exactly like DN values, from either a
                            // string or a GraphObject's distinguishedName.
                            attribute.Add(GetObjectDn(value!)!);
                        }
                        else
                        {
                            attribute.AddRange((GetObjectsDn(value!)));
                        }
                    }
                    break;
                default:
                    throw new NotSupportedException(schemaAttribute.Syntax.ToString());
            }
            adAttributes.Add(attribute);
        }

        /// <summary>
        /// Returns the EDM type override for attributes that have a custom rule, so objectGuid
        /// gives nullable Edm.Guid; every other attribute gives null.
        /// </summary>
        public IEdmTypeReference? GetCustomTypeReference(AdSchemaAttribute attribute)
        {
            EnsureArg.IsNotNull(attribute, nameof(attribute));

            adToCustomTypes.TryGetValue(attribute.LdapDisplayName, out var rule);
            return rule?.Type;
        }

        private void AddMap(string ad, string oDataPropery,
           Func<DirectoryAttribute, GraphObject?, object?> presenter)
        {
            // Dictionary.Add throws on a repeated OData name, so each OData property maps to
            // exactly one AD attribute. One AD attribute may still feed several OData properties
            // through its inner presenter table.
            oDataToAd.Add(oDataPropery, ad);
            if (!adToODataPresenters.TryGetValue(ad, out var propertyMaps))
            {
                adToODataPresenters.Add(ad, propertyMaps = new Dictionary<string, Func<System.DirectoryServices.Protocols.DirectoryAttribute, GraphObject?, object?>?>(StringComparer.OrdinalIgnoreCase));
            }
            propertyMaps.Add(oDataPropery, presenter);
        }

        private void AddCustomODataAttribute(string attribute, IEdmTypeReference typeRef, Func<DirectoryAttribute, object?> getValue)
        {
            // Each AD attribute can have only one custom rule; registering the same name twice
            // throws from Dictionary.Add.
            adToCustomTypes.Add(attribute, new CustomODataMappingRule()
            {
                Type = typeRef,
                GetValueFunc = getValue
            });
        }

        /// <summary>
        /// Returns a single typed value or an array, depending on IsSingleValued. Custom rules are
        /// checked first and receive the attribute as passed, including when it is null.
        /// </summary>
        public object? ConvertAdProperty(AdSchemaAttribute schemaAttribute, DirectoryAttribute? attribute)
        {
            if (adToCustomTypes.TryGetValue(schemaAttribute.LdapDisplayName, out var rule))
            {
                return rule.GetValueFunc(attribute!);
            }
            var isSinglevalued = schemaAttribute.IsSingleValued;
            switch (schemaAttribute.Syntax)
            {
                case ActiveDirectorySyntax.CaseExactString:
                case ActiveDirectorySyntax.CaseIgnoreString:
                case ActiveDirectorySyntax.NumericString:
                case ActiveDirectorySyntax.DirectoryString:
                case ActiveDirectorySyntax.Oid:
                case ActiveDirectorySyntax.IA5String:
                case ActiveDirectorySyntax.PrintableString:
                case ActiveDirectorySyntax.PresentationAddress:
                    {
                        return isSinglevalued ? attribute!.GetStringValue() : attribute!.GetStringValues();
                    }
                case ActiveDirectorySyntax.OctetString:
                case ActiveDirectorySyntax.SecurityDescriptor:
                case ActiveDirectorySyntax.Sid:
                case ActiveDirectorySyntax.ReplicaLink:
                    {
                        return isSinglevalued ? attribute!.GetBinaryValue() : attribute!.GetBinaryValues();
                    }
                case ActiveDirectorySyntax.Int:
                case ActiveDirectorySyntax.Enumeration:
                    {
                        return isSinglevalued ? attribute!.GetIntValue() : attribute!.GetIntValues();
                    }
                case ActiveDirectorySyntax.Int64:
                    {
                        return isSinglevalued ? attribute!.GetInt64Value() : attribute!.GetInt64Values();
                    }
                case ActiveDirectorySyntax.Bool:
                    {
                        // Bool is read as one value whatever IsSingleValued says, which matches
                        // the write side.
                        return attribute!.GetBoolValue();
                    }
                case ActiveDirectorySyntax.GeneralizedTime:
                    {
                        return isSinglevalued ? attribute!.GetDateTimeOffsetGeneralizedValue() : attribute!.GetDateTimeOffsetGeneralizedValues();
                    }
                case ActiveDirectorySyntax.UtcTime:
                    {
                        return isSinglevalued ? attribute!.GetDateTimeOffsetValue() : attribute!.GetDateTimeOffsetValues();
                    }
                case ActiveDirectorySyntax.DNWithBinary:
                case ActiveDirectorySyntax.DNWithString:
                    {
                        // Compound DNs, with binary or string data, become compound link objects
                        // through GetCompoundLinkFromDN; a missing multi-valued attribute gives an
                        // empty array rather than null.
                        if (isSinglevalued)
                        {
                            return attribute!.GetStringValue()!.GetCompoundLinkFromDN();
                        }
                        else
                        {
                            var values = attribute!.GetStringValues();
                            if (values != null)
                            {
                                return values.Select(item => item.GetCompoundLinkFromDN()).ToArray();
                            }
                            else
                            {
                                return Array.Empty<compoundLink>();
                            }
                        }
                    }
                case ActiveDirectorySyntax.DN:
                case ActiveDirectorySyntax.AccessPointDN:
                    {
                        // A non-null schema Link marks a linked attribute: its DNs become
                        // GraphObject link objects, while the values of unlinked attributes go
                        // through ParseExtendedDN.
                        var link = schemaAttribute.Link;
                        if (isSinglevalued)
                        {
                            var stringValue = attribute!.GetStringValue();
                            if (link != null)
                            {
                                return CreateLinkObject(stringValue);
                            }
                            return stringValue!.ParseExtendedDN();
                        }
                        else
                        {
                            var values = attribute!.GetStringValues();
                            if (link != null)
                            {
                                // CreateLinkObjects turns a null collection into an empty array,
                                // so missing linked values do not yield null here.
                                return CreateLinkObjects(values!);
                            }
                            else
                            {
                                if (values != null)
                                {
                                    return values.Select(item => item.ParseExtendedDN()).ToArray();
                                }
                                else
                                {
                                    // Missing values of an unlinked attribute become an empty
                                    // string array.
                                    return Array.Empty<string>();
                                }
                            }
                        }
                    }
                case ActiveDirectorySyntax.ORName:
                    {

                        // ORName values are always turned into link objects, whatever Link is set
                        // to. Unlike the DN branch, a missing multi-valued attribute returns null
                        // here, not an empty array.
                        if (isSinglevalued)
                        {
                            return CreateLinkObject(attribute!.GetStringValue());
                        }
                        else
                        {
                            var values = attribute!.GetStringValues();
                            if (values == null)
                            {
                                return null;
                            }
                            return values.Select(a => CreateLinkObject(a)).ToArray();
                        }
                    }
                default:
                    throw new NotSupportedException(schemaAttribute.Syntax.ToString());
            }
        }

        /// <summary>
        /// The format fixes a ".0" fraction and a literal "Z", so the time is converted to UTC first;
        /// 2024-03-05 14:07:09 UTC gives "20240305140709.0Z".
        /// </summary>
        private static string GeneralizedDateTimeOffsetToString(DateTimeOffset dt)
        {
            return dt.UtcDateTime.ToString("yyyyMMddHHmmss.0Z");
        }
        private static string UtcDateTimeOffsetToString(DateTimeOffset dt)
        {
            // The year has only two digits. For example, 2024-03-05 14:07:09 at a -05:30 offset
            // gives "240305140709-05:30", and a zero offset adds no suffix at all.
            var time = dt.ToString("yyMMddHHmmss");
            // Math.Abs is needed below because a negative TimeSpan has negative Hours and Minutes
            // (-5 and -30 here), and D2 would otherwise print "-05".
            var tzp = dt.Offset;
            // The sign written matches the offset's sign; a +02:00 offset is written as
            // "+02:00".
            if (tzp != TimeSpan.Zero)
                time = time + string.Format("{0}{1:D2}:{2:D2}",
                                tzp < TimeSpan.Zero ? "-" : "+", Math.Abs(tzp.Hours), Math.Abs(tzp.Minutes));
            return time;
        }
        /// <summary>
        /// Returns null for anything that is neither a string nor a GraphObject, and for a
        /// GraphObject that has no distinguishedName.
        /// </summary>
        private static string? GetObjectDn(object value)
        {
            if (value is string str)
            {
                return str;
            }
            if (value is GraphObject go)
            {
                return go.Get<string?>("distinguishedName", null);
            }
            return null;
        }
        /// <summary>
        /// A string[] is returned as it is. Any other IList is mapped element by element through
        /// GetObjectDn with nulls removed, so ["CN=A", a GraphObject without a DN, 5] yields only
        /// "CN=A"; any other type yields null.
        /// </summary>
        private static string[]? GetObjectsDn(object value)
        {
            if (value is string[] strs)
            {
                return strs;
            }
            if (value is IList items)
            {
                return items.OfType<object>().Select(GetObjectDn).Where(a => a != null).ToArray()!;
            }
            return null;
        }
        /// <summary>
        /// Returns the string unchanged, rebuilds the DN from a GraphObject, and returns null for
        /// every other input, including null.
        /// </summary>
        private static string? GetCompoundDN(object? value)
        {
            if (value is string str)
            {
                return str;
            }
            if (value is GraphObject go)
            {
                return go.GetDNFromCompoundLink();
            }
            return null;
        }
        /// <summary>
        /// Follows the same pattern as GetObjectsDn: string[] passes through, other lists are
        /// mapped with unresolved elements dropped, and any other type gives null.
        /// </summary>
        private static string[]? GetCompoundDNs(object value)
        {
            if (value is string[] strs)
            {
                return strs;
            }
            if (value is IList items)
            {
                return items.OfType<object>().Select(GetCompoundDN).Where(a => a != null).ToArray()!;
            }
            return null;
        }
        /// <summary>
        /// Builds a link GraphObject from a DN through DistinguishedNameToGraph; a null DN gives
        /// null instead of an object.
        /// </summary>
        private static GraphObject? CreateLinkObject(string? dn)
        {
            if (dn == null)
            {
                return null;
            }
            return dn.DistinguishedNameToGraph();
        }
        /// <summary>
        /// The id is the GUID string when one is present and falls back to the DN itself when the
        /// GUID is Guid.Empty, so every link object built here has an id.
        /// </summary>
        private static GraphObject CreateLinkObject(KeyValuePair<string, Guid> pair)
        {
            var go = new GraphObject();
            go.Set("distinguishedName", pair.Key);
            if (pair.Value == Guid.Empty)
            {
                go.SetId(pair.Key);
            }
            else
            {
                go.SetId(pair.Value.ToString());
            }
            return go;
        }

        private static GraphObject[] CreateLinkObjects(IEnumerable<string>? dns)
        {
            if (dns == null)
            {
                return Array.Empty<GraphObject>();
            }
            return dns.Select(item => item.DistinguishedNameToGraph()).ToArray();
        }
        /// <summary>
        /// Each DN/GUID pair becomes a link object through the KeyValuePair overload; a null
        /// dictionary gives an empty array.
        /// </summary>
        private static GraphObject[] CreateLinkObjects(Dictionary<string, Guid>? pairs)
        {
            if (pairs == null)
            {
                return Array.Empty<GraphObject>();
            }
            return pairs.Select(item => CreateLinkObject(item)).ToArray();
        }

        /// <summary>
        /// Pairs an EDM type with the reader that replaces syntax-based conversion.
        /// AddCustomODataAttribute sets both fields in its initializer, so rules created there
        /// never keep the null! defaults.
        /// </summary>
        private class CustomODataMappingRule
        {
            public IEdmTypeReference Type = null!;
            public Func<DirectoryAttribute, object?> GetValueFunc = null!;
        }
    }
}
