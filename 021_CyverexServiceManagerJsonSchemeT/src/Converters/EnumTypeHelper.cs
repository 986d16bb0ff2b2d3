/*
 * Maps OData enum values to their display labels, using an optional list of possible values to
 * supply or restrict the labels. GetValues turns a raw property value (a long, a long sequence, a
 * member name or names, or anything convertible to Int64) into numeric member values. GetMembers
 * pairs EDM members with their matching possible values. GetDisplayValue builds on both and
 * returns either a joined string or an array of labels. When it has no possible values or no
 * members to work with, it returns the input unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Converters
{
    internal class EnumTypeHelper : IEnumTypeHelper
    {
        /// <summary>
        /// With possible values, the result follows their order and keeps only those that match a
        /// member by number or by name. Without them, it lists every member with a null
        /// DisplayValue. A null type yields an empty array.
        /// </summary>
        public IEnumerable<EnumValue> GetMembers(IEdmEnumType type, PossibleValues possibleValues)
        {
            if (possibleValues?.Items?.Any() == true && type?.Members != null)
            {
                // A possible value matches the first member whose numeric value equals its long
                // value, or whose name equals its Value's text; possible values with no matching
                // member become null and are filtered out.
                return possibleValues.Items.Select(pv => type.Members.FirstOrDefault(m =>
                        m.Value.Value == pv.GetLongValue()
                        ||
                        ((pv.Value?.ToString().Equals(m.Name)) ?? false)
                    ) switch
                    {
                        { } v => new EnumValue
                            { Name = v.Name, Value = v.Value.Value, DisplayValue = pv },
                        _ => null
                    })
                    .Where(a => a != null)
                    .ToArray();
            }

            return type?.Members?.Select(m => new EnumValue
                    {
                        Name = m.Name,
                        Value = m.Value.Value,
                        DisplayValue = null
                    }
                )
                .ToArray() ?? Array.Empty<EnumValue>();
        }


        public object GetDisplayValue(IEdmEnumType type, object propertyValue, PossibleValues possibleValues,
            bool joinValues)
        {
            if (propertyValue == null)
            {
                return null;
            }

            // Translation happens only when there are possible values and EDM members; in every
            // other case the original value is returned.
            if (possibleValues?.Items?.Any() == true)
            {
                if (type?.Members != null)
                {
                    // Flag handling needs a CLR Enum instance to test with HasFlag; other inputs
                    // go down the numeric path even when the EDM type is flagged.
                    if (type.IsFlags && propertyValue is Enum propertyEnumValue)
                    {
                        var propertyEnumFlags = Enum.GetValues(propertyValue.GetType())
                            .Cast<Enum>()
                            .Where(f => propertyEnumValue.HasFlag(f))
                            .Select(f => f.ToString())
                            .ToList();

                        // Set flags come back as names from Enum.ToString, so they usually match
                        // EDM members by name; the numeric-string comparison covers members that
                        // match only by value.
                        var edmEnumTypeMembers = type.Members
                            .SelectMany(m => propertyEnumFlags, (m, flag) => new { m, flag })
                            .Where(a => a.m.Name == a.flag || a.m.Value.Value.ToString() == a.flag)
                            .Select(a => a.m)
                            .ToList();

                        // Labels are gathered in possible-value order, not flag order.
                        var flageValues = possibleValues.Items
                            .SelectMany(pv => edmEnumTypeMembers, (pv, m) => new { pv, m })
                            .Where(a =>
                                a.pv.GetLongValue() == a.m.Value.Value ||
                                a.pv.Value.Equals(a.m.Name))
                            .Select(a => a.pv.Name)
                            .ToArray();

                        propertyValue = joinValues ? (object)string.Join(", ", flageValues) : flageValues;
                    }
                    else
                    {
                        // A value GetValues cannot resolve, such as a mis-cased name or a numeric
                        // string, yields an empty sequence and falls through to the string lookup
                        // below.
                        IEnumerable<long> values = GetValues(type, propertyValue);

                        if (values.Any())
                        {
                            var members = GetMembers(type, possibleValues);

                            var displayItems = values.Select(v =>
                                {
                                    var member = members.FirstOrDefault(m => m.Value == v);
                                    // The fallback runs possible-value label, then member name,
                                    // then the raw number; for example 9 with no member becomes
                                    // "9".
                                    return member?.DisplayValue?.Name ?? member?.Name ?? v.ToString();
                                }
                            );

                            propertyValue = joinValues ? string.Join(", ", displayItems) : displayItems.ToArray();
                        }
                        else
                        {
                            // A numeric string such as "3" lands here, because GetValues resolves
                            // strings only by exact name, and it matches the member whose value
                            // prints as "3".
                            var propertyStringValue = propertyValue.ToString();
                            var enumMember = type.Members.FirstOrDefault(m =>
                                m.Name == propertyStringValue || m.Value.Value.ToString() == propertyStringValue);

                            if (enumMember != null)
                            {
                                var pv = possibleValues.Items.FirstOrDefault(pv =>
                                    pv.GetLongValue() == enumMember.Value.Value ||
                                    pv.Value.Equals(enumMember.Name));

                                // The value is replaced only when a labelled possible value
                                // exists; otherwise the input is returned as given.
                                if (pv?.Name != null)
                                {
                                    propertyValue = pv?.Name;
                                }
                            }
                        }
                    }
                }
            }

            return propertyValue;
        }

        /// <summary>
        /// Checks run in the order shown: long, long sequence, string, string sequence, then
        /// numeric conversion. Any exception, for example from Convert.ToInt64 on a non-numeric
        /// object, yields an empty result.
        /// </summary>
        public IEnumerable<long> GetValues(IEdmEnumType type, object propertyValue)
        {
            if (propertyValue != null)
            {
                try
                {
                    if (propertyValue is long intPropertyValue)
                    {
                        return new long[] { intPropertyValue };
                    }

                    if (propertyValue is IEnumerable<long> intArrayPropertyValue)
                    {
                        return intArrayPropertyValue;
                    }

                    if (propertyValue is string stringValue)
                    {
                        // A single string is matched case-sensitively, unlike the string sequence
                        // below.
                        var enumMember = type.Members.FirstOrDefault(item =>
                            item.Name.Equals(stringValue));
                        if (enumMember != null)
                        {
                            return new long[] { enumMember.Value.Value };
                        }

                        return Array.Empty<long>();
                    }

                    if (propertyValue is IEnumerable<string> arrryStringValue)
                    {
                        // Names are compared case-insensitively, and names with no matching member
                        // are dropped.
                        return arrryStringValue.Select(_ => type.Members.FirstOrDefault(item =>
                                    item.Name.Equals(_, StringComparison.OrdinalIgnoreCase)))
                            .Where(a => a != null)
                            .Select(a => a.Value.Value)
                            .ToArray();
                    }

                    return new long[] { Convert.ToInt64(propertyValue) };
                }
                catch
                {
                    // ignored
                }
            }

            return Array.Empty<long>();
        }
    }
}
