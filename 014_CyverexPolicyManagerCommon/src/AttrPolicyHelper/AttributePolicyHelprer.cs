/*
 * Indexes policy rules for web forms. The constructor splits the rules into query templates and
 * commands, groups query rules that have a single label, and maps each query rule to its reusable
 * action ids. It then adds the self-service and dashboard groups and parses each command's form
 * JSON into a sorted field list. Embedded script values are wrapped as JSON strings first:
 * privately by FixJson, and publicly by the FixJsonEx/EscapePattern pair. The public dictionaries
 * are filled once in the constructor and remain plain mutable fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.PolicyManager.Common.AttrPolicyHelper
{
    public class AttributePolicyHelprer
    {
        /// <summary>
        /// Query templates that have a form and are neither pickers nor dashboard rules; only these
        /// are grouped by label in the first pass.
        /// </summary>
        private readonly List<PSQueryPolicyRule> _allQuery;
        private readonly List<PSQueryPolicyRule> _allRules;
        private readonly List<PSQueryPolicyRule> _allActions;
        private readonly List<PSQueryPolicyRule> _allQueryActions;

        /// <summary>
        /// Keys of the two synthetic groups; WebRulesByLabels ignores case, so a rule label that
        /// differs only in case shares the same entry.
        /// </summary>
        public const string SSLabel = "Self-Service-Internal";
        public const string DashboardLabel = "Dashboards";


        private bool _scopeMode;

        /// <summary>
        /// Resolution order is: the placeholder self-service query gets a fixed title, then any
        /// rule in the full list matched by id, otherwise the Guid as a string. description stays
        /// empty unless a rule is found.
        /// </summary>
        public string GetWebRuleName(Guid id, bool action, out string description)
        {
            description = string.Empty;
            if (id == SharedGuids.FakeSelfServiceQuery)
            {
                return "My Profile & Password Rules";
            }
            var rul = _allRules.Find(z => z.RuleId == id);
            if (rul != null)
            {
                description = rul.Description;
                return rul.Name;
            }
            return id.ToString();
        }

        private void BuildPropertiesDefinitions()
        {
            foreach (var pr in _allActions)
            {
                FillPropertiesFromRule(pr);
            }
        }

        /// <summary>
        /// Maps a label to rule ids; holds query rules with exactly one non-blank label, plus the
        /// two synthetic groups.
        /// </summary>
        public Dictionary<string, List<Guid>> WebRulesByLabels =
            new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> AdminUnits = new(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Maps a query or dashboard rule id to a copy of its ReusableActions, in the original
        /// order, with delimiter entries removed.
        /// </summary>
        public Dictionary<Guid, List<Guid>> WebRulestoActions = new();
        /// <summary>
        /// Maps a command rule id to its form fields; a duplicate id makes Add throw inside
        /// FillPropertiesFromRule's try, so the first entry is kept.
        /// </summary>
        public Dictionary<Guid, FormPropertiesInfo> ActionProperties = new();


        public AttributePolicyHelprer(List<PSQueryPolicyRule> allRules, bool scopeMode = false)
        {
            scopeMode = true;
            _scopeMode = scopeMode;
            _allRules = [..allRules];
            _allQuery = _allRules.Where(o =>
                    o.Type == RuleTypeHandleEnum.WebQueryTemplate && o.WebFormDefinition != null &&
                    !o.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.Picker) &&
                    !SharedGuids.IsDashboardRule(o))
                .ToList();
            _allActions = _allRules.Where(o => o.Type == RuleTypeHandleEnum.WebQueryCommand).ToList();
            _allQueryActions =
                _allRules.Where(o =>
                    o.Type == RuleTypeHandleEnum.WebQueryCommand || o.Type == RuleTypeHandleEnum.WebQueryTemplate).ToList();
            foreach (var pr in _allQuery)
            {
                // Rules with no labels or several labels are not grouped but still get an action
                // mapping. Example: ["HR"] lands under HR; ["HR","IT"] lands under neither.
                if (pr.Labels!=null && pr.Labels.Count == 1)
                {
                    var lab = pr.Labels[0];
                    if (!string.IsNullOrWhiteSpace(lab))
                    {
                        AdminUnits.Add(lab);
                        if (!WebRulesByLabels.ContainsKey(lab))
                        {
                            WebRulesByLabels[lab] = new List<Guid>();
                        }
                        WebRulesByLabels[lab].Add(pr.RuleId);
                    }
                }

                // new List<Guid> throws when ReusableActions is null, and the exception leaves the
                // constructor.
                var act = new List<Guid>(pr.ReusableActions);
                act.RemoveAll(x => x == SharedGuids.DelimiterId);
                WebRulestoActions[pr.RuleId] = act;
            }

            if (_scopeMode)
            {
                // The self-service group holds only the placeholder query, whose actions come from
                // SSActionsRules. Assigning a new list replaces any group built above under this
                // label.
                AdminUnits.Add(SSLabel);
                WebRulesByLabels[SSLabel] = new List<Guid>();
                WebRulesByLabels[SSLabel].Add(SharedGuids.FakeSelfServiceQuery);
                WebRulestoActions[SharedGuids.FakeSelfServiceQuery] = SharedGuids.SSActionsRules.ToList();
                AdminUnits.Add(DashboardLabel);
                WebRulesByLabels[DashboardLabel] = new List<Guid>();
                foreach (var pr in _allRules.Where(o =>              
                    o.WebFormDefinition != null &&
                    !o.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.Picker) &&
                    SharedGuids.IsDashboardRule(o)).ToList())
                {
                    WebRulesByLabels[DashboardLabel].Add(pr.RuleId);
                    var act = new List<Guid>(pr.ReusableActions);
                    act.RemoveAll(x => x == SharedGuids.DelimiterId);
                    WebRulestoActions[pr.RuleId] = act;
                }
            }


            BuildPropertiesDefinitions();
        }

        /// <summary>
        /// Collects the names under a top-level "properties" object, keeping the first spelling
        /// among names equal ignoring case: {"properties":{"Name":1,"name":2}} gives ["Name"]. Any
        /// exception, such as invalid JSON or a "properties" array whose items are not JProperty,
        /// is swallowed and the names gathered so far are returned.
        /// </summary>
        public static List<string> GetScemaProperties(string inStr)
        {
            var ret = new List<string>();
            try
            {
                var obj = JsonConvert.DeserializeObject(inStr) as JObject;
                var v = obj?.GetValue("properties");
                if (v != null)
                {
                    foreach (var pt in v)
                    {
                        var pp = (JProperty)pt;
                        if (!ret.Contains(pp.Name, StringComparer.OrdinalIgnoreCase))
                            ret.Add(pp.Name);
                    }
                }
            }
            catch
            {
            }

            return ret;
        }


        /// <summary>
        /// The single quotes make Json.NET read g_CountryCodes as a string. Function values are
        /// then balanced by braces and new Date values by parentheses.
        /// </summary>
        public static string FixJsonEx(string inData)
        {
            var ret = inData.Replace("g_CountryCodes","'g_CountryCodes'");
            ret = EscapePattern(ret, @"\""\s*\:\s*(?<target>function\()",'{','}');
            ret = EscapePattern(ret, @"\""\s*\:\s*(?<target>new\s+Date\s*\()",'(',')');
            return ret;
        }

        /// <summary>
        /// For each match, overwrites the first character of the target group with an opening
        /// quote, then walks forward escaping double quotes and counting o and c. Once the counts
        /// balance, the closing quote goes at the next ',' or '}' after it, or at the end of the
        /// text. Example: {"d": new Date(1)} becomes {"d": "ew Date(1)"}.
        /// </summary>
        private static string EscapePattern(string ret, string pattern ,char o, char c)
        {
            var regex = new Regex(pattern);
            var match = regex.Match(ret);
            while (match.Success)
            {
                var gr = match.Groups["target"];
                if (gr == null || !gr.Success)
                    break;
                var st = gr.Index;
                ret = ret.Remove(st, 1);
                ret = ret.Insert(st, "\"");

                var open = 0;
                var ocls = 0;
                for (int i = st + 1,
                         l = ret.Length;
                     i < l;
                     i++)
                {
                    // Escaping inner quotes keeps the wrapped body a single string; i skips the
                    // inserted backslash and l is refreshed because the text grew.
                    if (ret[i] == '\"')
                    {
                        ret = ret.Insert(i, "\\");
                        i++;
                        l = ret.Length;
                    }
                    else
                    {
                        if (ret[i] == o)
                        {
                            open++;
                        }

                        if (ret[i] == c)
                        {
                            ocls++;
                        }

                        // ocls != 0 stops the loop from ending while both counts are still zero,
                        // before the first opening character.
                        if (open == ocls && ocls != 0)
                        {
                            st = FindEndJsonToken(ret, i + 1);
                            ret = ret.Insert(st, "\"");
                            break;
                        }
                    }
                }

                // Resumes from the closing quote, or from the opening quote when no balance was
                // found.
                match = regex.Match(ret, st);
            }

            return ret;
        }

        /// <summary>
        /// Returns the index of the first ',' or '}' at or after pos, or str.Length if there is
        /// none, so Insert then appends at the end.
        /// </summary>
        private static int FindEndJsonToken(string str, int pos)
        {
            for (; pos < str.Length; pos++)
            {
                if (str[pos] == ',' || str[pos] == '}')
                    break;
            }

            return pos;
        }


        /// <summary>
        /// Wraps function values only; matching ignores case and does not require a preceding key,
        /// and the closing quote goes right after the balancing '}'.
        /// </summary>
        private string FixJson(string inData)
        {
            var ret = inData.Replace("g_CountryCodes","'g_CountryCodes'");
            var pos = ret.IndexOf("function(", StringComparison.OrdinalIgnoreCase);
            while (pos != -1)
            {
                // Overwriting the 'f' means this position no longer spells function(, which lets
                // the IndexOf below move on to the next occurrence.
                ret = ret.Remove(pos, 1);
                ret = ret.Insert(pos, "\"");

                var open = 0;
                var ocls = 0;
                for (int i = pos + 1,
                         l = ret.Length;
                     i < l;
                     i++)
                {
                    if (ret[i] == '\"')
                    {
                        ret = ret.Insert(i, "\\");
                        i++;
                        l = ret.Length;
                    }
                    else
                    {
                        if (ret[i] == '{')
                        {
                            open++;
                        }

                        if (ret[i] == '}')
                        {
                            ocls++;
                        }

                        if (open == ocls && ocls != 0)
                        {
                            ret = ret.Insert(i + 1, "\"");
                            break;
                        }
                    }
                }

                pos = ret.IndexOf("function(", StringComparison.OrdinalIgnoreCase);
            }


            return ret;
        }

        /// <summary>
        /// The Error handler marks each deserialization error handled, so faulty members are
        /// skipped instead of ending the parse. Remaining exceptions, such as a null result or a
        /// duplicate RuleId, are only written to Trace.
        /// </summary>
        private void FillPropertiesFromRule(PSQueryPolicyRule rule)
        {
            try
            {
                if (rule != null && rule.WebFormDefinition != null &&
                    !string.IsNullOrWhiteSpace(rule.WebFormDefinition.Form))
                {
                    var info = JsonConvert.DeserializeObject<List<FormParser>>(
                        FixJson(rule.WebFormDefinition.Form),
                        new JsonSerializerSettings
                        {
                            Error = (_, errorArgs) =>
                            {
                                var currentError = errorArgs.ErrorContext.Error.Message;
                                errorArgs.ErrorContext.Handled = true;
                            }
                        });

                    var fieldss = new List<FormField>();
                    foreach (var par in info)
                    {
                        EnumerateFields(ref fieldss, par);
                    }

                    // Ordinal order puts uppercase before lowercase: "Zip" sorts before "city".
                    fieldss.Sort((x, y) =>
                    {
                        if (x.Label == null && y.Label == null) return 0;
                        if (x.Label == null) return -1;
                        if (y.Label == null) return 1;
                        return string.Compare(x.Label, y.Label, StringComparison.Ordinal);
                    });
                    var fp = new FormPropertiesInfo(fieldss);
                    ActionProperties.Add(rule.RuleId, fp);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Depth-first walk: the parent first, then its Items, then its Tabs. A node becomes a
        /// field only if its key is non-blank, HideDef is not true, OType is not "ctabs" and no
        /// field has the same Id (case-sensitive), so the first occurrence wins. The label falls
        /// back to the key when Title is blank. Skipped nodes still have their children visited.
        /// </summary>
        public void EnumerateFields(ref List<FormField> inList, FormParser obj)
        {
            if (!string.IsNullOrWhiteSpace(obj.key) && !(obj.HideDef ?? false) && obj.OType != "ctabs" &&
                inList.Find(o => o.Id == obj.key) == null)
            {
                inList.Add(new FormField
                {
                    Id = obj.key,
                    Label = !string.IsNullOrWhiteSpace(obj.Title) ? obj.Title : obj.key,
                    Readonly = obj.Readonly ?? false
                });
            }

            if (obj.Items != null)
            {
                foreach (var par in obj.Items)
                {
                    EnumerateFields(ref inList, par);
                }
            }

            if (obj.Tabs != null)
            {
                foreach (var par in obj.Tabs)
                {
                    EnumerateFields(ref inList, par);
                }
            }
        }
    }
}
