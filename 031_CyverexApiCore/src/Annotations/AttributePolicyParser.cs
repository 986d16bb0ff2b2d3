/*
 * Builds per-property web form metadata from attribute policies. Parse walks the policy sections
 * in reverse and, within each section, the definitions by descending Order. It keeps only
 * definitions that IsApplied matches to the context, then hands each attribute's details to
 * ParsePolicyDetails. ParsePolicyDetails runs the requested TermGetters entries and writes each
 * non-null result into that property's WebFormData. A later write replaces an earlier one, so the
 * first section and the lowest-ordered definition decide a term's final value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts.Annotations;
using Cyverex.Api.Core.Contracts.Model;
using Cyverex.Api.OData.Admin.Contracts.Model.Annotations;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.GenerationExpresion;

namespace Cyverex.Api.Core.Annotations
{
    internal static class AttributePolicyParser
    {
        /// <summary>
        /// Keys compare case-insensitively, so requested term names match whatever their casing.
        /// Getters returning a bool box to a non-null object and therefore always produce a value.
        /// </summary>
        private static readonly Dictionary<string, Func<AttributePolicyDetails, object>> TermGetters = new Dictionary<string, Func<AttributePolicyDetails, object>>(StringComparer.OrdinalIgnoreCase)
        {
            [Terms.Required] = details => details.IsRequired,
            [Terms.ReadOnly] = details => details.IsReadOnly,
            [Terms.MinLength] = details => details.MinValue,
            [Terms.MaxLength] = details => details.MaxValue,
            [Terms.DisplayName] = details => details.OvrLabel,
            [Terms.AllowUserValue] = details => details.AllowManual,
            [Terms.Pattern] = details => details.Mask,
            [Terms.PatternError] = details => details.MaskError,
            [Terms.HideProperty] = details => details.IsHidden,
            [Terms.GenerationRule] = details =>
            {
                // A missing or unrecognised rule text yields null, so ParsePolicyDetails leaves
                // any earlier value in place.
                if (string.IsNullOrWhiteSpace(details.Generation) || details.Generation.IndexOf("<GenerationExpresionRule xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", StringComparison.Ordinal) == -1)
                {
                    return null;
                }

                try
                {
                    // Line breaks are stripped before parsing. Any exception from parsing or
                    // conversion is swallowed and falls through to null.
                    GenerationExpresionRule generationExpresion = GenerationExpresionRule.FromXml(details.Generation.Trim().Replace("\r", "").Replace("\n", ""));
                    return generationExpresion.GetGenerationExpression(GeneretionExpressionOutputType.DotNet);
                }
                catch
                {
                }

                return null;
            },
            [Terms.PossibleValue] = details =>
            {
                if (string.IsNullOrWhiteSpace(details.PossibleValues))
                {
                    return null;
                }

                // split by comma or cr (just to be safe)
                string possiVals = details.PossibleValues.Replace("\r", ",");
                try
                {
                    // Splitting happens before "{c}" and "{n}" are expanded, so escaped commas
                    // survive as part of one value. For "a,B\r\nb,x{c}y", the CR becomes a comma,
                    // giving "a", "B", "\nb", "x{c}y". Cleaning turns "\nb" into "b", which is
                    // dropped as a case-insensitive duplicate of "B". The result is "a", "B",
                    // "x,y". An entry that is only spaces becomes an empty string and is kept.
                    return new possibleValues(
                        possiVals
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(d => d.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\"", string.Empty).Replace("<", string.Empty).Replace(">", string.Empty).Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(d => d.Replace("{c}", ",").Replace("{n}", "\r\n")));
                }
                catch
                {
                    // noop
                }

                return null;
            },
            [Terms.DefaultValue] = details => details.DefaultValue,
        };

        internal static IEnumerable<WebFormData> Parse(TermsCollection terms, EffectiveAnnotationsContext context, AttributePolicyHolder policyHolder)
        {
            // Property ids compare case-insensitively, so ids differing only in case merge into
            // one entry.
            var dicWebFormData = new Dictionary<string, WebFormData>(StringComparer.OrdinalIgnoreCase);

            // no work, return early
            if (policyHolder == null || policyHolder.AttributePolies == null || policyHolder.AttributePolies.Count == 0)
            {
                return dicWebFormData.Values;
            }

            // back to front
            IEnumerable<string> termsToSearch = terms.IsAll ? TermGetters.Keys : terms.Values;
            // Reversing makes the first section the last to write, so its values override later
            // sections.
            foreach (AttributePolicySectionData section in policyHolder.AttributePolies.AsEnumerable().Reverse())
            {
                // no work, continue
                if (section.IsDisabled || section.AttributePolicyDefinition == null || section.AttributePolicyDefinition.Count == 0)
                {
                    continue;
                }

                // sort by order inside the policy (back to front)
                foreach (AttributePolicyDefinition definition in section.AttributePolicyDefinition.OrderByDescending(d => d.Order))
                {
                    // no work, continue
                    if (definition.IsDisabled || definition.AttributesInfo == null || definition.AttributesInfo.Count == 0 || !IsApplied(context, definition))
                    {
                        continue;
                    }

                    // actual work
                    foreach (AttributePolicyInfo attributeInfo in definition.AttributesInfo)
                    {
                        // An existing entry is updated in place. A new one is only stored if it
                        // gains at least one property, so properties with no values are left out
                        // of the result.
                        if (!dicWebFormData.TryGetValue(attributeInfo.PropertyId, out WebFormData data))
                        {
                            data = new WebFormData
                            {
                                Key = attributeInfo.PropertyId,
                            };
                        }

                        // extract the requested terms into the created object
                        ParsePolicyDetails(data, termsToSearch, attributeInfo.PolicyDetails);
                        if (data.Properties.Count > 0)
                        {
                            dicWebFormData[data.Key] = data;
                        }
                    }
                }
            }

            return dicWebFormData.Values;
        }

        /// <summary>
        /// The admin unit, web query and action must all match. The admin unit matches either by id
        /// or by alternate name. A null list counts as no match unless its All flag is set.
        /// </summary>
        private static bool IsApplied(EffectiveAnnotationsContext context, AttributePolicyDefinition policyDefinition)
        {
            // check if this policy applies to the context
            if (policyDefinition.AllAdminUnits || (policyDefinition.AdminUnit?.Contains(context.AdminUnitId) ?? false) || (policyDefinition.AdminUnit?.Contains(context.AdminUnitAlternateName) ?? false))
            {
                if (policyDefinition.AllWebQueries || (policyDefinition.WebQueries?.Contains(context.WebQueryId) ?? false))
                {
                    if (policyDefinition.AllActions || (policyDefinition.Actions?.Contains(context.WebActionId) ?? false))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static void ParsePolicyDetails(WebFormData data, IEnumerable<string> terms, AttributePolicyDetails details)
        {
            // NOTE: object reference pointers, so this changes the collection
            foreach (string term in terms)
            {
                // Terms without a getter are ignored. A null value never clears a value set by an
                // earlier definition.
                if (TermGetters.TryGetValue(term, out Func<AttributePolicyDetails, object> getter))
                {
                    object termValue = getter.Invoke(details);
                    if (termValue != null)
                    {
                        data.Properties[term] = termValue;
                    }
                }
            }
        }
    }
}
