/*
 * Builds a case-insensitive, per-property map of effective annotations for a web action and
 * returns its values as a queryable. The two BuildContext overloads turn either policy rules or
 * admin-model objects into an EffectiveAnnotationsContext that holds the query, the action, admin
 * unit details and the caller's attribute policies. GetEffectiveAnnotations layers three sources
 * onto one SortedDictionary in a fixed order: the action's form and schema definitions, a default
 * value fetched for one selected object, then attribute policies. Later layers overwrite earlier
 * terms on the same annotation. Form and schema text is rewritten by string replacement before
 * JSON parsing, and conditional values are merged so that only per-condition differences stay
 * under "conditions".
 */
using Cyverex.Api.Core.Annotations;
using Cyverex.Api.Core.Contracts.Annotations;
using Cyverex.Api.Core.Contracts.Model;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.RuleExecutors;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.OData.Admin.Contracts.Model.Annotations;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class WebActionEffectiveAnnotationsProvider : IWebActionEffectiveAnnotationsProvider
    {
        /// <summary>
        /// Supplies the admin-unit map, the rule map and the attribute policies for a caller, which
        /// are all read while a context is built.
        /// </summary>
        private readonly IAdminObjectsService adminObjectsService;
        /// <summary>
        /// Used only by BuildFromObject, to fetch the live property values of a single selected
        /// object.
        /// </summary>
        private readonly IWebActionExecutor webActionExecutor;

        public WebActionEffectiveAnnotationsProvider(IAdminObjectsService adminObjectsService, IWebActionExecutor webActionExecutor)
        {
            this.adminObjectsService = adminObjectsService;
            this.webActionExecutor = webActionExecutor;
        }

        /// <summary>
        /// The admin unit is found by looking up the query's AdminUnitId in the map of all units.
        /// If the lookup fails, the id still falls back to the query's raw AdminUnitId, and then to
        /// Guid.Empty, so AdminUnitId is never null.
        /// </summary>
        public EffectiveAnnotationsContext BuildContext(AuthenticationInfo authInfo, PSQueryPolicyRule webQuery, PSQueryPolicyRule webAction)
        {
            var adminUnits = adminObjectsService.GetAllAdminUnits();

            AdminUnitWebQuery adminUnitWebQuery = null;

            if (webQuery?.AdminUnitId != null)
            {
                adminUnits.TryGetValue(webQuery.AdminUnitId.Value, out adminUnitWebQuery);
            }

            var attributePolicies = adminObjectsService.GetAttributePolicyInfo(authInfo);

            // Example: a query whose AdminUnitId X is missing from the map gives AdminUnitId
            // X.ToString() and a null alternate name. The self-service query id always gets the
            // fixed "Self-Service-Internal" name, whatever the lookup returned.
            return new EffectiveAnnotationsContext
            {
                AdminUnitId = (adminUnitWebQuery?.AdminUnitId ?? webQuery?.AdminUnitId ?? Guid.Empty).ToString(),
                AdminUnitAlternateName = webQuery?.RuleId == SharedGuids.FakeSelfServiceQuery ? "Self-Service-Internal" : adminUnitWebQuery?.Name,
                WebQueryId = webQuery?.RuleId ?? Guid.Empty,
                WebQuery = webQuery,
                WebActionId = webAction?.RuleId ?? Guid.Empty,
                WebAction = webAction,
                AttributePolicies = attributePolicies
            };
        }

        /// <summary>
        /// Ids arrive as strings and go through Guid.Parse, so a non-GUID id throws
        /// FormatException. A rule that is found but is not a PSQueryPolicyRule becomes null
        /// through the as cast. adminUnit is dereferenced without a check and must be non-null.
        /// </summary>
        public EffectiveAnnotationsContext BuildContext(AuthenticationInfo authInfo, Cyverex.Api.OData.Admin.Contracts.Model.adminUnit adminUnit, Cyverex.Api.OData.Admin.Contracts.Model.webQuery webQuery, Cyverex.Api.OData.Admin.Contracts.Model.webAction webAction)
        {
            var rules = adminObjectsService.GetAllRules();

            PSQueryPolicyRule queryRule = null;
            PSQueryPolicyRule actionRule = null;

            if (webQuery != null && rules.TryGetValue(Guid.Parse(webQuery.Id), out var queryPolicyRule))
            {
                queryRule = queryPolicyRule as PSQueryPolicyRule;
            }

            if (webAction != null && rules.TryGetValue(Guid.Parse(webAction.Id), out var actionPolicyRule))
            {
                actionRule = actionPolicyRule as PSQueryPolicyRule;
            }

            var attributePolicies = adminObjectsService.GetAttributePolicyInfo(authInfo);

            // The query id falls back to the parsed webQuery.Id when no rule resolves, so
            // WebQueryId can be set while WebQuery is null. The action id instead drops to
            // Guid.Empty, which later makes BuildFromObject skip its work.
            var webQueryGuid = queryRule?.RuleId ?? (webQuery != null ? Guid.Parse(webQuery.Id) : Guid.Empty);

            return new EffectiveAnnotationsContext
            {
                AdminUnitId = adminUnit.Id,
                AdminUnitAlternateName = webQueryGuid == SharedGuids.FakeSelfServiceQuery ? "Self-Service-Internal" : adminUnit.Name,
                WebQueryId = webQueryGuid,
                WebQuery = queryRule,
                WebActionId = actionRule?.RuleId ?? Guid.Empty,
                WebAction = actionRule,
                AttributePolicies = attributePolicies
            };
        }

        /// <summary>
        /// The OrdinalIgnoreCase comparer merges "Name" and "name" from different sources into one
        /// annotation and sorts the output by key. BuildFromObject only writes into keys that
        /// already exist, so it must run after BuildDefault. Policies run last, so their base terms
        /// override form, schema and object values.
        /// </summary>
        public IQueryable<effectiveAnnotation> GetEffectiveAnnotations(AuthenticationInfo authInfo, TermsCollection terms, EffectiveAnnotationsContext context)
        {
            var result = new SortedDictionary<string, effectiveAnnotation>(StringComparer.OrdinalIgnoreCase);

            // 1) Build default annotation sources from context
            BuildDefault(result, terms, context);

            // 2) If context has selected objects, collect dynamic properties via webActionExecutor for first selected object
            BuildFromObject(authInfo, result, terms, context);

            // 3) Build from all policies (policies override earlier)
            BuildFromPolicies(result, terms, context);

            return result.Values.AsQueryable();
        }

        /// <summary>
        /// Does the same work synchronously and wraps the finished result in a completed Task. The
        /// executor call inside BuildFromObject therefore blocks the caller.
        /// </summary>
        public Task<IQueryable<effectiveAnnotation>> GetEffectiveAnnotationsAsync(AuthenticationInfo authInfo, TermsCollection terms, EffectiveAnnotationsContext context)
        {
            var result = new SortedDictionary<string, effectiveAnnotation>(StringComparer.OrdinalIgnoreCase);

            // 1) Build default annotation sources from context
            BuildDefault(result, terms, context);

            // 2) If context has selected objects, collect dynamic properties via webActionExecutor for first selected object
            BuildFromObject(authInfo, result, terms, context);

            // 3) Build from all policies (policies override earlier)
            BuildFromPolicies(result, terms, context);

            return Task.FromResult(result.Values.AsQueryable());
        }

        /// <summary>
        /// Only WebAction is read here. The form is merged before the schema, so when both define
        /// the same term for a key, the schema value is the one kept.
        /// </summary>
        private void BuildDefault(SortedDictionary<string, effectiveAnnotation> result, TermsCollection terms, EffectiveAnnotationsContext context)
        {
            // 1) Start with webAction and webQuery in the context
            //    DEFAULT-ANNOTATIONS-SOURCE
            if (context.WebAction == null)
            {
                return;
            }

            BuildForm(context.WebAction, result, terms);
            BuildSchema(context.WebAction, result, terms);
        }

        /// <summary>
        /// Keys that exist only in policies get new annotations. After the policy's base terms are
        /// applied, any existing conditions array is rebuilt without those terms. Example:
        /// [{condition:"c1", readonly:true, title:"X"}] with the policy setting readonly becomes
        /// [{condition:"c1", title:"X"}]. If readonly were its only term, the entry would be
        /// dropped, and if no entries remain, "conditions" is removed.
        /// </summary>
        private void BuildFromPolicies(SortedDictionary<string, effectiveAnnotation> result, TermsCollection terms, EffectiveAnnotationsContext context)
        {
            // 3) Next start merging policies, it will be like webActionSchema model.
            if (context.AttributePolicies == null)
            {
                return;
            }

            // should contain annotation constructs by parsing polices.
            var parsed = AttributePolicyParser.Parse(terms, context, context.AttributePolicies);

            foreach (var item in parsed)
            {
                if (!result.TryGetValue(item.Key, out var aa))
                {
                    aa = result[item.Key] = new propertyEffectiveAnnotation { target = item.Key };
                }

                // Apply plain (non-conditional) properties first
                foreach (var prop in item.Properties)
                {
                    aa.DynamicProperties[prop.Key] = prop.Value;
                }

                // Now handle conditional properties
                if (aa.DynamicProperties.TryGetValue("conditions", out var existingConditions))
                {
                    // Only a non-empty dynamicObject[] is rewritten. A value of any other type, or
                    // an empty array, is left exactly as it was.
                    if (existingConditions is dynamicObject[] existingArray && existingArray.Length > 0)
                    {
                        // Filter out conditional properties whose terms are already set as base properties
                        var baseTerms = new HashSet<string>(item.Properties.Keys, StringComparer.OrdinalIgnoreCase);
                        var validConditions = new List<dynamicObject>();

                        foreach (var condition in existingArray)
                        {
                            if (condition?.DynamicProperties != null)
                            {
                                var conditionalObj = new dynamicObject();

                                // Preserve the original condition string
                                if (condition.DynamicProperties.TryGetValue("condition", out var condStr))
                                {
                                    conditionalObj.DynamicProperties["condition"] = condStr;
                                }

                                // Copy only terms that are not base properties
                                foreach (var kvp in condition.DynamicProperties)
                                {
                                    if (!string.Equals(kvp.Key, "condition", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (!baseTerms.Contains(kvp.Key))
                                        {
                                            conditionalObj.DynamicProperties[kvp.Key] = kvp.Value;
                                        }
                                    }
                                }

                                // Only add if there are actual conditional differences
                                if (conditionalObj.DynamicProperties.Count > 1) // > 1 because of 'condition' key
                                {
                                    // The check above counts the "condition" key as one entry, so
                                    // an entry that has its condition string needs at least one
                                    // other surviving term to be kept.
                                    validConditions.Add(conditionalObj);
                                }
                            }
                        }

                        if (validConditions.Count > 0)
                        {
                            aa.DynamicProperties["conditions"] = validConditions.ToArray();
                        }
                        else
                        {
                            // Remove empty conditions array
                            aa.DynamicProperties.Remove("conditions");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when exactly one non-blank object id is selected and both the action id and
        /// the query id are set. A list with two ids returns early even if one of them is blank.
        /// </summary>
        private void BuildFromObject(AuthenticationInfo authInfo, SortedDictionary<string, effectiveAnnotation> result, TermsCollection terms, EffectiveAnnotationsContext context)
        {
            var selectedObjectId = context?.SelectedObjectIds?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

            if (context.WebAction == null ||
                context.WebActionId == Guid.Empty ||
                context.WebQueryId == Guid.Empty ||
                string.IsNullOrWhiteSpace(selectedObjectId) ||
                context?.SelectedObjectIds?.Count > 1)
            {
                return;
            }

            // The last two arguments are fixed as null and an empty dictionary. Only the
            // DynamicProperties of the first returned row are used.
            var queryResult = webActionExecutor.GetAdditionalProperties(authInfo, context.WebActionId, context.WebQueryId, selectedObjectId, null, new Dictionary<string, string>());

            var dynProps = queryResult?.FirstOrDefault()?.DynamicProperties;

            // The executor has already been called by this point, but its result is ignored unless
            // the requested terms include defaultValue.
            if (!terms.IsPresent(Terms.DefaultValue) ||
                dynProps == null ||
                dynProps.Count == 0)
            {
                return;
            }

            foreach (var kv in dynProps)
            {
                // Only properties already annotated by the form or schema receive a default.
                // Property names that come only from the object, or that are blank, are skipped.
                if (string.IsNullOrWhiteSpace(kv.Key) || !result.TryGetValue(kv.Key, out var ann))
                {
                    continue;
                }

                // Overwrites any defaultValue that came from the form or schema with the object's
                // current value.
                ann.DynamicProperties[Terms.DefaultValue] = kv.Value;

                // Handle conditional values for defaultValue
                if (ann.DynamicProperties.TryGetValue("conditions", out var existingConditions))
                {
                    // Conditional defaultValue entries are removed so that the fetched value is
                    // the only default left. A condition that held nothing but a defaultValue
                    // disappears, and an emptied array is removed entirely.
                    if (existingConditions is dynamicObject[] existingArray && existingArray.Length > 0)
                    {
                        // Drop defaultValue from the conditional properties
                        var validConditions = new List<dynamicObject>();

                        foreach (var condition in existingArray)
                        {
                            if (condition?.DynamicProperties != null)
                            {
                                var conditionalObj = new dynamicObject();

                                // Preserve the original condition string
                                if (condition.DynamicProperties.TryGetValue("condition", out var condStr))
                                {
                                    conditionalObj.DynamicProperties["condition"] = condStr;
                                }

                                // Copy all values except defaultValue
                                foreach (var kvp in condition.DynamicProperties)
                                {
                                    if (!string.Equals(kvp.Key, "condition", StringComparison.OrdinalIgnoreCase) &&
                                        !string.Equals(kvp.Key, Terms.DefaultValue, StringComparison.OrdinalIgnoreCase))
                                    {
                                        conditionalObj.DynamicProperties[kvp.Key] = kvp.Value;
                                    }
                                }

                                // Only add if there are actual conditional differences (besides defaultValue and condition)
                                if (conditionalObj.DynamicProperties.Count > 1) // > 1 because of 'condition' key
                                {
                                    validConditions.Add(conditionalObj);
                                }
                            }
                        }

                        if (validConditions.Count > 0)
                        {
                            ann.DynamicProperties["conditions"] = validConditions.ToArray();
                        }
                        else
                        {
                            // Remove empty conditions array
                            ann.DynamicProperties.Remove("conditions");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts JavaScript-style unquoted keys in form text into quoted JSON keys so that
        /// JToken.Parse accepts them. Order matters: "notitle:" and "tabhidecondition:" come before
        /// "title:" and "condition:". Once they are quoted, the colon no longer follows the shorter
        /// key directly, so those longer keys are not rewritten a second time. Replacement is a
        /// plain substring match, so matching text inside values is changed as well.
        /// </summary>
        private static readonly (string Old, string New)[] FormReplaceStrings = new[]
{
            ("notitle:", "\"notitle\":"),
            ("type:", "\"type\":"),
            ("title:", "\"title\":"),
            ("items:", "\"items\":"),
            ("feedback:", "\"feedback\":"),
            ("tabs:", "\"tabs\":"),
            ("'dd-MMMM-yyyy'", "\"dd-MMMM-yyyy\""),
            ("helpvalue:", "\"helpvalue\":"),
            (":g_CountryCodes", ":\"g_CountryCodes\""),
            ("titleMap:", "\"titleMap\":"),
            ("readonly:", "\"readonly\":"),
            ("template:", "\"template\":"),
            ("tabhidecondition:", "\"tabhidecondition\":"),
            ("condition:", "\"condition\":")
        };

        /// <summary>
        /// Only these single-quoted schema keys are rewritten here. The schema text is then passed
        /// through AttributePolicyHelprer.FixJsonEx before it is parsed.
        /// </summary>
        private static readonly (string Old, string New)[] SchemaReplaceStrings = new[]
        {
            ("'maxLength':", "\"maxLength\":"),
            ("'minLength':", "\"minLength\":"),
        };

        /// <summary>
        /// Applies the pairs in array order, and each replace runs on the output of the one before
        /// it.
        /// </summary>
        private static string FixFormJson(string json)
        {
            foreach (var (old, @new) in FormReplaceStrings)
            {
                json = json.Replace(old, @new);
            }

            return json;
        }

        private static string FixSchemaJson(string json)
        {
            foreach (var (old, @new) in SchemaReplaceStrings)
            {
                json = json.Replace(old, @new);
            }

            return json;
        }

        /// <summary>
        /// The fixed form must parse to a top-level JSON array. Any other token makes the as cast
        /// return null and nothing is merged. Malformed text makes JToken.Parse throw, and that
        /// exception leaves GetEffectiveAnnotations.
        /// </summary>
        private void BuildForm(PSQueryPolicyRule webAction, SortedDictionary<string, effectiveAnnotation> result, TermsCollection terms)
        {
            if (string.IsNullOrWhiteSpace(webAction.WebFormDefinition?.Form))
            {
                return;
            }

            var fixedForm = FixFormJson(webAction.WebFormDefinition?.Form);

            var arrayFormToken = JToken.Parse(fixedForm) as JArray;

            if (arrayFormToken != null)
            {
                var webFormDataEnumerable = WebActionFormParser.Parse(terms, arrayFormToken);
                MergeConditionalData(result, webFormDataEnumerable);
            }
        }

        private void BuildSchema(PSQueryPolicyRule webAction, SortedDictionary<string, effectiveAnnotation> result, TermsCollection terms)
        {
            if (string.IsNullOrWhiteSpace(webAction.WebFormDefinition?.Schema))
            {
                return;
            }

            // The schema must parse to a JSON object, or the cast inside JObject.Parse throws. Its
            // "properties" member is handed to the parser as is; if that member is missing, the
            // parser receives null.
            var objSchemaToken = JObject.Parse(AttributePolicyHelprer.FixJsonEx(FixSchemaJson(webAction.WebFormDefinition?.Schema)));

            var webFormDataEnumerable = WebActionSchemaParser.Parse(terms, objSchemaToken.Value<JObject>("properties"));
            MergeConditionalData(result, webFormDataEnumerable);
        }

        /// <summary>
        /// Merges conditional data from WebFormData into effective annotations.
        /// Base values go to main properties, conditional differences go to conditions array.
        /// </summary>
        private void MergeConditionalData(SortedDictionary<string, effectiveAnnotation> result, IEnumerable<WebFormData> parsedData)
        {
            foreach (var item in parsedData)
            {
                if (!result.TryGetValue(item.Key, out var aa))
                {
                    // A key already created by an earlier merge is extended rather than replaced,
                    // so for each term the later source wins.
                    aa = result[item.Key] = new propertyEffectiveAnnotation { target = item.Key };
                }

                // Apply base (non-conditional) properties first
                foreach (var prop in item.Properties)
                {
                    aa.DynamicProperties[prop.Key] = prop.Value;
                }

                // Now handle conditional properties
                var conditions = item.GetConditions().ToList();

                if (conditions.Count > 0)
                {
                    // Get all terms that only exist in conditional data (not in base properties)
                    var conditionalOnlyTerms = item.GetAllConditionalTerms();

                    // First, try to consolidate uniform values into base properties
                    var termsWithVariedConditionalValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var term in conditionalOnlyTerms)
                    {
                        // Example: conditions c1 {hidden:true} and c2 {hidden:true} report one
                        // uniform value, so hidden:true becomes a base term and gets no condition
                        // entries. c1 {readonly:true} and c2 {readonly:false} vary, so readonly
                        // stays conditional.
                        if (item.HasUniformValue(term, out var uniformValue))
                        {
                            // All conditions have the same value - move to base properties
                            aa.DynamicProperties[term] = uniformValue;
                        }
                        else
                        {
                            // Values vary across conditions - keep in conditions array
                            termsWithVariedConditionalValues.Add(term);
                        }
                    }

                    // Only add conditions array if there are terms with varying conditional values
                    if (termsWithVariedConditionalValues.Count > 0)
                    {
                        var validConditions = new List<dynamicObject>();

                        foreach (var conditionStr in conditions)
                        {
                            if (item.ConditionalProperties.TryGetValue(conditionStr, out var conditionalProps))
                            {
                                // Build a condition object containing only terms with varying values
                                var conditionalObj = new dynamicObject();
                                conditionalObj.DynamicProperties["condition"] = conditionStr;

                                // Only include terms that have varying conditional values
                                foreach (var term in termsWithVariedConditionalValues)
                                {
                                    if (conditionalProps.TryGetValue(term, out var conditionalValue))
                                    {
                                        // A varied term is kept in a condition only when the base
                                        // value is missing or differs, as judged by
                                        // WebFormData.AreValuesEqual. The base value can come from
                                        // this item or from an earlier merge into the same key.
                                        if (!aa.DynamicProperties.TryGetValue(term, out var baseValue) ||
                                             !WebFormData.AreValuesEqual(conditionalValue, baseValue))
                                        {
                                            conditionalObj.DynamicProperties[term] = conditionalValue;
                                        }
                                    }
                                }

                                // Only add if there are actual conditional differences (besides 'condition' key)
                                if (conditionalObj.DynamicProperties.Count > 1)
                                {
                                    validConditions.Add(conditionalObj);
                                }
                            }
                        }

                        // A new array replaces any conditions array from an earlier merge, so the
                        // schema's conditions supersede the form's for the same key. When no
                        // condition survives, an existing array is left untouched rather than
                        // removed.
                        if (validConditions.Count > 0)
                        {
                            aa.DynamicProperties["conditions"] = validConditions.ToArray();
                        }
                    }
                }
            }
        }
    }
}
