/*
 * Maps enumeration values to display text by matching the members of an OData EDM enum type
 * against a schema's list of possible values, either by numeric value or by name. GetMembers pairs
 * each member with its possible value. GetValues turns a raw property value (a number, a name, a
 * comma-separated name list or a sequence) into member numbers. The four-argument GetDisplayValue
 * builds on both. It has a separate path for CLR flags enums, and when nothing matches it returns
 * the input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.UIScheme.Core;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

using Schema = Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
///     The enum type value converter.
/// </summary>
/// <seealso cref="IEnumTypeConverter" />
internal class EnumTypeConverter : IEnumTypeConverter
{
    /// <summary>
    ///     Gets the members.
    /// </summary>
    /// <param name="type">The enumeration type.</param>
    /// <param name="possibleValues">The possible values.</param>
    /// <returns>The members.</returns>
    public IEnumerable<EnumValue> GetMembers(IEdmEnumType type, Schema.PossibleValues? possibleValues)
    {
        // When possible values are given, only members that one of them names are returned, in the
        // order of the possible values. Without them, every EDM member is returned with no display
        // value.
        if (possibleValues?.Items?.Any() == true)
        {
            if (type?.Members is null)
            {
                // Here the result is null, not an empty array as in the fallback below, so callers
                // must handle both.
                return null;
            }

            return possibleValues.Items
                .Select(pv =>
                {
                    // A possible value matches a member either by its long value or by its value's
                    // string equal to the member name. The first such member wins.
                    var enumMember = type.Members.FirstOrDefault(m =>
                        m.Value.Value == pv.GetLongValue() ||
                        pv.Value?.ToString().Equals(m.Name) == true);

                    if (enumMember is null)
                    {
                        // Possible values with no matching member yield null and are filtered out
                        // by the Where below.
                        return default;
                    }

                    return new EnumValue
                    {
                        Name = enumMember.Name,
                        Value = enumMember.Value.Value,
                        DisplayValue = pv
                    };
                })
                .Where(a => a is not null)
                .ToArray();
        }

        // A null type or null member list gives an empty array.
        return type?
            .Members?
            .Select(m => new EnumValue
            {
                Name = m.Name,
                Value = m.Value.Value,
                DisplayValue = default
            })
            .ToArray() ?? Array.Empty<EnumValue>();
    }

    /// <summary>
    ///     Gets the display value.
    /// </summary>
    /// <param name="propertyValue">The property value.</param>
    /// <param name="possibleValues">The possible values.</param>
    /// <returns>The display value.</returns>
    public object GetDisplayValue(object? propertyValue, Schema.PossibleValues possibleValues)
    {
        // A possible value matches the raw value itself or its string form, so both 2 and "2"
        // match a possible value stored as "2". Several matches give their names joined, for
        // example "Low, Medium".
        var possibleValue = possibleValues.Items
            .Where(pv => pv.Value.Equals(propertyValue) ||
                         pv.Value.Equals(propertyValue?.ToString()))
            .Select(pv => pv.Name)
            .ToArray();

        if (possibleValue.Any() != true)
        {
            // With no match, the raw value passes through unchanged.
            return propertyValue;
        }

        return String.Join(", ", possibleValue);
    }

    /// <summary>
    ///     Gets the display value.
    /// </summary>
    /// <param name="type">The enumeration type.</param>
    /// <param name="propertyValue">The property value.</param>
    /// <param name="possibleValues">The possible values.</param>
    /// <param name="joinValues">if set to <c>true</c> [join values].</param>
    /// <returns>The display value.</returns>
    public object? GetDisplayValue(IEdmEnumType? type, object? propertyValue, Schema.PossibleValues? possibleValues,
        bool joinValues)
    {
        if (propertyValue is null)
        {
            return null;
        }
        
        // Without possible values or EDM members, the input is returned as is.
        if (possibleValues?.Items?.Any() == true)
        {
            if (type?.Members is not null)
            {
                // Flags are only expanded when the runtime value is a CLR Enum. Numeric or string
                // values of a flags type take the general path below.
                if (type.IsFlags && propertyValue is Enum propertyEnumValue)
                {
                    // This lists the names of every defined flag set in the value. A zero-valued
                    // member is always included, because HasFlag of zero is true.
                    var propertyEnumFlags = Enum.GetValues(propertyValue.GetType()).Cast<Enum>()
                        .Where(f => propertyEnumValue.HasFlag(f))
                        .Select(f => f.ToString())
                        .ToList();
                    // This is a cross join of EDM members and flag names, keeping members whose
                    // name or numeric text equals a flag name.
                    var edmEnumTypeMembers = type.Members.SelectMany(_ => propertyEnumFlags, (m, flag) => new
                        {
                            m, flag
                        })
                        .Where(a => a.m.Name == a.flag || a.m.Value.Value.ToString() == a.flag)
                        .Select(a => a.m)
                        .ToList();
                    // A second cross join picks the possible values matching those members. The
                    // names come out in possible-value order, and a name repeats if it matches
                    // more than one member.
                    var propertyEnums = possibleValues.Items
                        .SelectMany(_ => edmEnumTypeMembers, (pv, m) => new
                        {
                            pv,
                            m
                        })
                        .Where(a => a.pv.GetLongValue() == a.m.Value.Value || a.pv.Value.Equals(a.m.Name))
                        .Select(a => a.pv.Name)
                        .ToArray();

                    propertyValue = joinValues
                        ? String.Join(", ", propertyEnums)
                        : propertyEnums;
                }
                else
                {
                    // For example, 3 gives [3], "Active" gives the value of the member named
                    // Active, and "A,B" gives the values of members A and B.
                    var values = GetValues(type, propertyValue);

                    if (values.Any())
                    {
                        var members = GetMembers(type, possibleValues);

                        var enumValues = values.Select(v =>
                        {
                            // GetMembers drops members without a matching possible value, so
                            // member can be null here.
                            var member = members.FirstOrDefault(m => m.Value == v);

                            // The fallback order is the possible value's name, then the member
                            // name, then the bare number, so an unmatched 7 shows as "7".
                            return member?.DisplayValue?.Name ?? member?.Name ?? v.ToString();
                        });

                        propertyValue = joinValues
                            ? String.Join(", ", enumValues)
                            : enumValues.ToArray();
                    }
                    else
                    {
                        // This is reached when GetValues found nothing, for example a string that
                        // is neither a member name nor a number. It tries again on the string
                        // form.
                        var propertyStringValue = propertyValue.ToString();

                        var enumMember = type.Members.FirstOrDefault(m =>
                            m.Name == propertyStringValue ||
                            m.Value.Value.ToString() == propertyStringValue);

                        if (enumMember is not null)
                        {
                            var possibleValue = possibleValues.Items.FirstOrDefault(pv =>
                                pv.GetLongValue() == enumMember.Value.Value ||
                                pv.Value.Equals(enumMember.Name));

                            // If no possible value matches, the original value is left unchanged.
                            if (possibleValue?.Name is not null)
                            {
                                propertyValue = possibleValue?.Name;
                            }
                        }
                    }
                }
            }
        }

        return propertyValue;
    }

    /// <summary>
    ///     Gets the value.
    /// </summary>
    /// <param name="type">The enumeration type.</param>
    /// <param name="propertyValue">The property value.</param>
    /// <returns>The value.</returns>
    public IEnumerable<long> GetValues(IEdmEnumType type, object? propertyValue)
    {
        if (propertyValue is not null)
        {
            try
            {
                switch (propertyValue)
                {
                    case long value: return new[] { value };
                    // A long sequence is returned as given, without being checked against the
                    // members.
                    case IEnumerable<long> values: return values;
                    case string stringValue:
                    {
                        // An exact, case-sensitive name match takes precedence over splitting on
                        // commas.
                        var enumMember = type.Members.FirstOrDefault(item => item.Name.Equals(stringValue));

                        if (enumMember is not null)
                        {
                            return new[] { enumMember.Value.Value };
                        }

                        // The parts are not trimmed, so the case-insensitive lookup below sees
                        // them exactly as split.
                        var stringValues = stringValue.Split(",");

                        if (stringValues.Length > 1)
                        {
                            // A single part is not treated as a name list. It falls through to
                            // Convert.ToInt64, so "5" gives 5.
                            propertyValue = stringValues;
                        }

                        break;
                    }
                }

                // This handles split strings and any other string sequence passed in. Names that
                // match no member are dropped.
                if (propertyValue is IEnumerable<string> valueNames)
                {
                    return valueNames
                        .Select(_ => type.Members.FirstOrDefault(item =>
                            item.Name.Equals(_, StringComparison.OrdinalIgnoreCase)))
                        .Where(a => a is not null)
                        .Select(a => a.Value.Value)
                        .ToArray();
                }

                // Other values such as int or an enum are converted numerically. Conversions that
                // throw, such as a non-numeric string, are swallowed below, and the method returns
                // an empty array.
                return new[] { Convert.ToInt64(propertyValue) };
            }
            catch
            {
                // Ignored
            }
        }

        return Array.Empty<long>();
    }
}
