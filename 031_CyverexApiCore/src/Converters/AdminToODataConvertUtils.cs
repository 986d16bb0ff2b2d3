/*
 * Converts policy manager objects into the OData admin contract model: commands, extension and
 * rule settings, form settings, membership rules, schedules, notification rules, licenses, service
 * settings, and managed domains and forests read from XML. Most collection converters return null
 * for null input. Otherwise they pass GraphObjectEnumerable.Create a factory that projects each
 * item through a matching single-item converter further down. The two settings converters read
 * anonymization options from the IConverterContext and prepare AnonymizeHelper's exclude list
 * first, then let AnonymizeHelper rewrite or drop each value. Predicates classify PolicyRule
 * instances, and enum mappers translate flags and values, some throwing NotSupportedException.
 */
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc.AnonymizeData;
using Cyverex.Api.Core.Enumeration;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using PmLib = Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Converters
{
    /// <summary>
    /// Static helpers and extension methods with one piece of shared state, the static
    /// ListOfLicensesToShow list. Many single-item converters return null for a null input, so a
    /// null element in a source collection usually becomes a null element in the output rather than
    /// being skipped.
    /// </summary>
    internal static class AdminToODataConvertUtils
    {
        /// <summary>
        /// A null input gives null, not an empty sequence, so callers can tell "not set" from "set
        /// but empty". Each element goes through ConvertCommand, which maps a null element to null
        /// and throws NotSupportedException for an unmapped command type once the sequence is
        /// enumerated.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.command> ConvertCommands(this IEnumerable<Cyverex.PolicyManager.Common.CmdLetCommand> commands)
        {
            if (commands == null)
                return null;
            return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.command>.Create(() => commands.Select(ConvertCommand));
        }

        /// <summary>
        /// Produces plain id/value pairs with the raw Val, with no anonymization and no default
        /// check. ConvertExtSetValsSettings is the variant that does both.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.idValuePair> ConvertExtSetVals(this IEnumerable<Cyverex.PolicyManager.Common.ExtSetVal> vars)
        {
            if (vars == null)
                return null;
            return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.idValuePair>.Create(
                () => vars.Select(ConvertExtSetVal));
        }

        /// <summary>
        /// When the context, its module information or its query options are missing, the values
        /// fall back to ConvertExtSetValSetting: raw values, IsDefault always false, no
        /// anonymization. Otherwise the result is a materialized list that may be shorter than
        /// vars, because anonymization can drop entries. IsDefault is true only when ruileId has a
        /// default for the setting id and the raw value matches it.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.settingValue> ConvertExtSetValsSettings(this IEnumerable<Cyverex.PolicyManager.Common.ExtSetVal> vars, IConverterContext convertContext, Guid ruileId)
        {
            if (vars == null)
                return null;
            if (convertContext == null || convertContext.ModulesInformation == null || convertContext.AdditionalRequestQueryOptions == null)
                return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.settingValue>.Create(
                    () => vars.Select(ConvertExtSetValSetting));
            // prepare exclude list, if called in the first time
            AnonymizeHelper.EnsureBuildListToExclude(convertContext.ModulesInformation);
            // The earlier return guarantees that the context and its options are non-null here, so
            // this reduces to the IsAnonymizeData flag.
            bool anonimizeData = convertContext != null && convertContext.AdditionalRequestQueryOptions != null && convertContext.AdditionalRequestQueryOptions.IsAnonymizeData;
            List<Cyverex.Api.OData.Admin.Contracts.Model.settingValue> result = new List<Cyverex.Api.OData.Admin.Contracts.Model.settingValue>();
            // Looked up once per call and used for every setting. It is keyed by setting id and
            // holds the rule's default values as strings.
            Dictionary<string, string> defaultSettings = convertContext.ModulesInformation.GetRulesDefaultSettings(ruileId);

            // Output keeps the input order. Duplicate ids in vars produce duplicate settings,
            // because nothing here deduplicates them.
            foreach (var item in vars)
            {
                string anonData = item.Val;
                // With anonymization off the raw value is kept. With it on, AnonymizeRuleSettings
                // may rewrite anonData through the ref parameter, or it may return
                // Skip, which drops the setting entirely.
                if (!anonimizeData || AnonymizeHelper.AnonymizeRuleSettings(ruileId, item.Id, ref anonData) != AnonymizeAction.Skip)
                {
                    // IsDefault is computed from the raw item.Val, not the possibly anonymized
                    // anonData, so a rewritten value can still be reported as default. The
                    // comparison ignores case: a default of "True" and a value of "true" give
                    // IsDefault true.
                    result.Add(new OData.Admin.Contracts.Model.settingValue
                    {
                        Id = item.Id,
                        Value = anonData,
                        IsDefault = defaultSettings.ContainsKey(item.Id) && String.Compare(item.Val, defaultSettings[item.Id], StringComparison.OrdinalIgnoreCase) == 0
                    });
                }
            }
            // Unlike the fallback path, this result is already materialized, so anonymization and
            // the default lookups have run by the time the method returns.
            return result;
        }

        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair> ConvertCategories(this IEnumerable<Cyverex.PolicyManager.Common.Category> categories)
        {
            if (categories == null)
                return null;
            return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair>.Create(
                () => categories.Select(ConvertCategory));
        }

        /// <summary>
        /// Splits on commas and drops empty pieces, but neither trims nor drops whitespace-only
        /// pieces: "a, b,,c" gives ["a", " b", "c"]. Null, empty or whitespace-only input gives
        /// null.
        /// </summary>
        internal static List<string> ConvertFormId(this string formId)
        {
            if (!String.IsNullOrWhiteSpace(formId))
            {
                return new List<string>(formId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return null;
        }

        /// <summary>
        /// Each Guid is formatted with its default ToString form: lowercase hexadecimal digits in
        /// hyphen-separated groups. Null input gives null.
        /// </summary>
        internal static List<string> ConvertResusableActions(List<Guid> reusableActions)
        {
            if (reusableActions == null)
                return null;
            return reusableActions.Select(d => d.ToString()).ToList();
        }

        /// <summary>
        /// Each override is converted by ConvertPoShSettingOverride, so a null element becomes a
        /// null formSettingOverride.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.formSettingOverride> ConvertFormOverrides(this List<Cyverex.PolicyManager.Common.PoShSettingOverride> formOverrides)
        {
            if (formOverrides == null)
                return null;
            return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.formSettingOverride>.Create(
                () => formOverrides.Select(ConvertPoShSettingOverride));
        }

        /// <summary>
        /// Used for membership rule objects and approvers. A null element becomes a null
        /// targetObject via ConvertObjectIdenitty.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.targetObject> ConvertObjectIdenities(List<Cyverex.PolicyManager.Common.ObjectIdentity> objects)
        {
            if (objects == null)
                return null;
            return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.targetObject>.Create(
                () => objects.Select(ConvertObjectIdenitty));
        }

        /// <summary>
        /// ConvertMembershipRule returns null both for null elements and for membership types it
        /// does not handle, so the output may contain nulls in either case.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.membershipRule> ConvertGroupMembershipRules(this IEnumerable<Cyverex.PolicyManager.Common.GroupMembershipRule> membershipRules)
        {
            if (membershipRules == null)
                return null;
            return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.membershipRule>.Create(
                () => membershipRules.Select(ConvertMembershipRule));
        }

        /// <summary>
        /// Returns a new list, so adding to or removing from it does not affect the source
        /// collection. The string references themselves are shared. Null input gives null.
        /// </summary>
        internal static List<string> ConvertStringCollection(this IEnumerable<string> strings)
        {
            if (strings == null)
                return null;
            return strings.Select(d => d)?.ToList();
        }

        /// <summary>
        /// ConvertAdvPv does not check for null, so a null element makes enumeration of the result
        /// throw NullReferenceException.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair> ConvertAdvPvs(IEnumerable<Cyverex.PolicyManager.Common.AdvPv> values)
        {
            if (values == null)
                return null;
            return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair>.Create(
                () => values.Select(ConvertAdvPv));
        }

        /// <summary>
        /// Each setting is converted by ConvertPoShSetting, which maps a null element to null.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.formSettingDefinition> ConvertPoShSettings(IEnumerable<Cyverex.PolicyManager.Common.PoShSetting> poShSettings)
        {
            if (poShSettings == null)
                return null;
            return GraphObjectEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.formSettingDefinition>.Create(
                () => poShSettings.Select(ConvertPoShSetting));
        }

        /// <summary>
        /// Maps each Pn/Pv pair to a component name and version. The list is built immediately, and
        /// a null element throws NullReferenceException here.
        /// </summary>
        internal static IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.serviceComponent> ConvertServiceComponents(List<Cyverex.PolicyManager.Common.PpObjVals> vals)
        {
            if (vals == null)
                return null;
            return vals
                .Select(d => new Cyverex.Api.OData.Admin.Contracts.Model.serviceComponent { Name = d.Pn, Version = d.Pv } )
                ?.ToList();
        }

        /// <summary>
        /// Builds one extension per entry in exts, taking the enabled state from statuses when it
        /// has the id and from ext.IsEnabled otherwise. statuses and extSettings must be non-null
        /// whenever exts has elements, because they are read without null checks. When
        /// anonymization is requested, disabled extensions are left out entirely and each setting
        /// goes through AnonymizeHelper.AnonymizeExtensionSettings, which may rewrite its value or
        /// drop it.
        /// </summary>
        internal static List<Cyverex.Api.OData.Admin.Contracts.Model.extension> ConvertExtensions(List<Cyverex.PolicyManager.Common.PmExtension> exts, Dictionary<string, bool> statuses, Dictionary<string, List<Cyverex.PolicyManager.Common.ExtSetVal>> extSettings, IConverterContext convertContext)
        {
            if (exts == null)
                return null;
            var result = new List<Cyverex.Api.OData.Admin.Contracts.Model.extension>();
            // Anonymization stays off unless the context and its query options are both present.
            bool anonimizeData = false;
            if (convertContext != null && convertContext.AdditionalRequestQueryOptions != null)
            {
                anonimizeData = convertContext.AdditionalRequestQueryOptions.IsAnonymizeData;
            }

            // The exclude list is prepared only when a context is present; without one,
            // anonimizeData stays false and no anonymization takes place.
            if (convertContext != null)
                AnonymizeHelper.EnsureBuildListToExclude(convertContext.ModulesInformation);

            // Output order follows exts. Skipped disabled extensions simply leave no entry.
            foreach (var ext in exts)
            {
                var res = new Cyverex.Api.OData.Admin.Contracts.Model.extension()
                {
                    ExtensionID = ext.Id,
                    Version = ext.Version,
                };
                bool enabled = false;
                // An entry in statuses wins even when it is false: ext.IsEnabled true with
                // statuses[id] false yields Enabled false.
                if (statuses.TryGetValue(ext.Id, out enabled))
                {
                    res.Enabled = enabled;
                }
                else
                {
                    res.Enabled = ext.IsEnabled;
                }

                // anonimize case
                if (anonimizeData && !res.Enabled)
                {
                    continue;
                }

                var settings = new List<Cyverex.Api.OData.Admin.Contracts.Model.settingValue>();
                // Extensions with no entry in extSettings keep an empty settings list, not null.
                if (extSettings.ContainsKey(ext.Id))
                {
                    // Finds the first extension in exts with this id, which is ext itself unless
                    // exts holds duplicate ids. Its setting definitions supply the defaults.
                    var e = exts.Find(x => x.Id == ext.Id);
                    foreach (var es in extSettings[ext.Id])
                    {
                        // A setting counts as default only when its definition exists and the
                        // definition's Default equals the value, ignoring case. A missing
                        // definition or a null Settings list leaves it false.
                        bool defValue = false;
                        if (e.Settings != null)
                        {
                            var set = e.Settings.Find(v => v.Id == es.Id);
                            // String.Compare treats two nulls as equal, so a null Default with a
                            // null value also marks the setting as default.
                            if (set != null && String.Compare(set.Default, es.Val, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                defValue = true;
                            }
                        }

                        // anonData starts as the raw value and is passed by ref, so
                        // AnonymizeExtensionSettings can replace it. The default flag was already
                        // computed from the raw value above.
                        string anonData = es.Val;

                        // if anonymization flag specified and the setting must be anonimized
                        if (!anonimizeData || AnonymizeHelper.AnonymizeExtensionSettings(es.Id, ref anonData) != AnonymizeAction.Skip)
                        {
                            // use antonymized value of the setting
                            settings.Add(new OData.Admin.Contracts.Model.settingValue
                            {
                                Id = es.Id,
                                Value = anonData,
                                IsDefault = defValue
                            });
                        }
                    }
                }
                // Settings are attached even when empty, so clients always see a list for included
                // extensions.
                res.ExtensionSettings = settings;
                result.Add(res);
            }
            return result;
        }

        /// <summary>
        /// Reads Domain elements directly under a RootNode root element. Each needs a non-blank
        /// Domain attribute, which becomes both the DN and, hashed, the Id. Blank or whitespace XML
        /// gives null, while well-formed XML with no matching elements gives an empty list.
        /// Malformed XML makes XDocument.Parse throw.
        /// </summary>
        internal static List<Cyverex.Api.OData.Admin.Contracts.Model.managedDomain> ConvertManagedDomains(string xml)
        {
            if (String.IsNullOrWhiteSpace(xml))
                return null;

            var list = new List<Cyverex.Api.OData.Admin.Contracts.Model.managedDomain>();
            var doc = XDocument.Parse(xml);
            // The XPath is evaluated from the document node, so the root element must be named
            // exactly RootNode. Element and attribute names are case-sensitive.
            foreach (var d in doc.XPathSelectElements("./RootNode/Domain"))
            {
                var domain = d.Attribute("Domain")?.Value;
                // Elements without a usable Domain attribute are skipped rather than producing an
                // entry with a null Id.
                if (String.IsNullOrWhiteSpace(domain))
                    continue;
                // Boolean attributes default to false when absent or unparsable, so
                // IsDefault="yes" gives Default false. UseDefaultCredentials is true when no
                // non-blank Credential attribute exists.
                var res = new Cyverex.Api.OData.Admin.Contracts.Model.managedDomain
                {
                    Id = ComputeIdFromName(domain),
                    DN = domain,
                    NetBIOSName = d.Attribute("NetBIOSName")?.Value,
                    ForestName = d.Attribute("Forest")?.Value,
                    DC = d.Attribute("Dc")?.Value,
                    Default = ConvertToBoolean(d.Attribute("IsDefault")?.Value, false),
                    ExcludedForManagement = ConvertToBoolean(d.Attribute("Exclude")?.Value, false),
                    UseDefaultCredentials = GetIsDefaultCredentials(d.Attribute("Credential")?.Value),
                };
                list.Add(res);
            }
            return list;
        }

        /// <summary>
        /// Same parsing scheme as ConvertManagedDomains, for Forest elements under RootNode. The
        /// Forest attribute is required and becomes both the Name and, hashed, the Id.
        /// GlobalCatalogs and UPNSuffixes are semicolon-separated lists, and an absent attribute
        /// gives a null list.
        /// </summary>
        internal static List<Cyverex.Api.OData.Admin.Contracts.Model.managedForest> ConvertManagedForests(string xml)
        {
            if (String.IsNullOrWhiteSpace(xml))
                return null;

            var list = new List<Cyverex.Api.OData.Admin.Contracts.Model.managedForest>();
            var doc = XDocument.Parse(xml);
            // Forest elements are matched only as direct children of the RootNode root. Forest
            // elements elsewhere in the document are ignored.
            foreach (var f in doc.XPathSelectElements("./RootNode/Forest"))
            {
                var forest = f.Attribute("Forest")?.Value;
                // Elements without a non-blank Forest attribute are skipped entirely.
                if (String.IsNullOrWhiteSpace(forest))
                    continue;
                var res = new Cyverex.Api.OData.Admin.Contracts.Model.managedForest
                {
                    Name = forest,
                    SelectedGCServer = f.Attribute("GCServer")?.Value,
                    DefaultSuffix = f.Attribute("DefaultSuffix")?.Value,
                    Id = ComputeIdFromName(forest),
                    RootDomainDN = f.Attribute("RootDomain")?.Value,
                    ExcludedForManagement = ConvertToBoolean(f.Attribute("Exclude")?.Value, false),
                    GlobalCatalogs = ParseSemicolonStrings(f.Attribute("GlobalCatalogs")?.Value),
                    UpnSuffixes = ParseSemicolonStrings(f.Attribute("UPNSuffixes")?.Value),
                    UseDefaultCredentials = GetIsDefaultCredentials(f.Attribute("Credential")?.Value),
                };
                list.Add(res);
            }
            return list;
        }

        /// <summary>
        /// Derives a stable identifier by hashing the UTF-8 bytes of the name with SHA-256 twice.
        /// The 32-byte result is formatted as 64 uppercase hexadecimal characters with
        /// BitConverter's hyphens removed. The id depends on exact case and characters, so "Corp"
        /// and "corp" get different ids. Null input gives null.
        /// </summary>
        internal static string ComputeIdFromName(string name)
        {
            if (name == null)
                return null;
            SHA256 sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(sha256.ComputeHash(
                Encoding.UTF8.GetBytes(name)));
            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// <summary>
        /// Splits on semicolons, dropping empty pieces without trimming: "a;;b" gives ["a", "b"],
        /// while "a; b" gives ["a", " b"]. Blank input gives null, but ";" gives an empty list.
        /// </summary>
        private static List<string> ParseSemicolonStrings(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
                return null;
            var list = new List<string>();
            foreach (var s in value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// A missing or blank Credential attribute means the default credentials are used. Any
        /// non-blank value means an explicit credential is configured.
        /// </summary>
        private static bool GetIsDefaultCredentials(string creds)
        {
            return String.IsNullOrWhiteSpace(creds);
        }

        /// <summary>
        /// Boolean.TryParse accepts only "true" or "false" in any case, with surrounding whitespace
        /// allowed. Anything else, such as "1" or "yes", falls back to defaultValue, as does blank
        /// input.
        /// </summary>
        private static bool ConvertToBoolean(string val, bool defaultValue)
        {
            if (String.IsNullOrWhiteSpace(val))
                return defaultValue;
            bool result = false;
            if (Boolean.TryParse(val, out result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Fills rule.TemplateName from the rule whose Guid matches rule.TemplateId. When the id
        /// parses but is not in allRules, TemplateName is set to null. When TemplateId is blank or
        /// not a GUID, TemplateName is left unchanged. allRules must be non-null whenever the id
        /// parses.
        /// </summary>
        internal static void AddTemplateName(
            Cyverex.Api.OData.Admin.Contracts.Model.baseRuleType rule, Dictionary<Guid, Cyverex.PolicyManager.Common.PSQueryPolicyRule> allRules)
        {
            if (!String.IsNullOrWhiteSpace(rule.TemplateId))
            {
                Guid templateId;
                if (Guid.TryParse(rule.TemplateId, out templateId))
                {
                    allRules.TryGetValue(templateId, out var template);
                    rule.TemplateName = template?.Name;
                }
            }
        }

        /// <summary>
        /// Finds the rules that commands invoke through a CyverexRunRuleId parameter, whose value
        /// is XML with a RunRuleSection root and an Id attribute. The result can contain the same
        /// rule more than once, and unknown ids are ignored.
        /// </summary>
        internal static List<PmLib.RetentionPolicyRule> ExtractPostRules(IEnumerable<Cyverex.Api.OData.Admin.Contracts.Model.command> commands, Dictionary<Guid, PmLib.RetentionPolicyRule> allRules)
        {
            // Returns an empty list, never null, including when commands is null.
            var result = new List<PmLib.RetentionPolicyRule>();
            if (commands != null)
            {
                foreach (var c in commands)
                {
                    // Parameter names are matched ignoring case. When a command has no Parameters,
                    // this yields null and the command is skipped.
                    var parameters = c.Parameters?
                        .Where(d => StringComparer.OrdinalIgnoreCase.Equals("CyverexRunRuleId", d.Name))?.ToList();

                    if (parameters != null)
                    {
                        // Blank parameter values are skipped before any XML parsing is attempted.
                        foreach (var p in parameters.Where(d => !String.IsNullOrWhiteSpace(d.Value)))
                        {
                            // Returns null when the value is not parseable XML, has a different
                            // root or lacks an Id attribute. The failure is only logged, so one
                            // bad parameter does not stop the others.
                            var ruleVal = ExtractRuleIdFromCyverexRunRuleId(p.Value);
                            Guid ruleId;
                            if (!String.IsNullOrWhiteSpace(ruleVal) && Guid.TryParse(ruleVal, out ruleId))
                            {
                                PmLib.RetentionPolicyRule rule;
                                // allRules must be non-null once any id parses. Ids that parse but
                                // are absent from allRules are skipped.
                                allRules.TryGetValue(ruleId, out rule);
                                if (rule != null)
                                {
                                    result.Add(rule);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// XDocument.Element returns the root only when its name is exactly RunRuleSection, so
        /// &lt;RunRuleSection Id="x"/&gt; yields "x" while any other root yields null. Any
        /// exception, including from malformed XML, is logged with the input text and swallowed,
        /// returning null.
        /// </summary>
        private static string ExtractRuleIdFromCyverexRunRuleId(string v)
        {
            try
            {
                var el = XDocument.Parse(v).Element("RunRuleSection");
                return el?.Attribute("Id")?.Value;
            }
            catch (Exception ex)
            {
                Log.TraceWarning("ExtractRuleIdFromCyverexRunRuleId failed. Input: '{0}' Error: {1}", v, ex);
            }
            return null;
        }

        /// <summary>
        /// A query rule counts as automation when its type is PsQueryRAOT or RetentionRule and it
        /// is not marked as a runbook. Only the first category named Runbook, ignoring case, is
        /// checked. For RetentionRule this is the exact complement of IsRunbook: no Runbook
        /// category or the value "false" means automation, so a Runbook value of "FALSE" still
        /// counts as automation.
        /// </summary>
        internal static bool IsAutomationRule(PmLib.PolicyRule rule)
        {
            if (!(rule is PmLib.PSQueryPolicyRule))
                return false;
            if (rule.Type == PmLib.RuleTypeHandleEnum.PsQueryRAOT || rule.Type == PmLib.RuleTypeHandleEnum.RetentionRule)
            {
                // A null Categories collection leaves ctg null, which counts as "not a runbook".
                var ctg = rule.Categories?.FirstOrDefault(d => StringComparer.OrdinalIgnoreCase.Equals("Runbook", d.Name));
                return ctg == null || StringComparer.OrdinalIgnoreCase.Equals("false", ctg.Value);
            }
            return false;
        }

        /// <summary>
        /// Only RetentionRule query rules can be runbooks, and they need a Runbook category whose
        /// value is anything other than "false" ignoring case. An empty or null category value
        /// therefore still counts as a runbook.
        /// </summary>
        internal static bool IsRunbook(PmLib.PolicyRule rule)
        {
            if (!(rule is PmLib.PSQueryPolicyRule))
                return false;
            if (rule != null &&
                rule.Type == PmLib.RuleTypeHandleEnum.RetentionRule)
            {
                var ctg = rule.Categories?.FirstOrDefault(d => StringComparer.OrdinalIgnoreCase.Equals("Runbook", d.Name));
                return ctg != null && !StringComparer.OrdinalIgnoreCase.Equals("false", ctg.Value);
            }
            return false;
        }

        /// <summary>
        /// A group rule is dynamic only when neither restriction mode nor family-groups mode is
        /// set. Any other PolicyRule type, or null, returns false.
        /// </summary>
        internal static bool IsDynamicGroup(PmLib.PolicyRule rule)
        {
            return rule != null &&
                rule is PmLib.PSGroupPolicyRule &&
                !((PmLib.PSGroupPolicyRule)rule).RestrictionRuleMode &&
                !((PmLib.PSGroupPolicyRule)rule).FamilyGroupsRuleMode;
        }

        /// <summary>
        /// Restriction mode alone decides, so a group rule with both restriction and family-groups
        /// modes counts as restricted and not as dynamic.
        /// </summary>
        internal static bool IsRestrictedGroup(PmLib.PolicyRule rule)
        {
            return rule != null &&
                rule is PmLib.PSGroupPolicyRule &&
                ((PmLib.PSGroupPolicyRule)rule).RestrictionRuleMode;
        }

        /// <summary>
        /// Matches query rules whose type is PostWorkFlow. Null and other rule types give false.
        /// </summary>
        internal static bool IsPostRule(PmLib.PolicyRule rule)
        {
            return rule != null &&
                rule is PmLib.PSQueryPolicyRule &&
                ((PmLib.PSQueryPolicyRule)rule).Type == PmLib.RuleTypeHandleEnum.PostWorkFlow;
        }

        /// <summary>
        /// A WebQuery rule counts here unless its form definition carries the isService flag. A
        /// rule with no form definition at all still counts.
        /// </summary>
        internal static bool IsWebQuery(this PmLib.PolicyRule rule)
        {
            return rule != null &&
                rule is PmLib.PSQueryPolicyRule &&
                rule.Type == PmLib.RuleTypeHandleEnum.WebQuery &&
                (((PmLib.PSQueryPolicyRule)rule).WebFormDefinition == null ||
                    (!((PmLib.PSQueryPolicyRule)rule).WebFormDefinition.Flags.HasFlag(PmLib.RulesFlagsEnum.isService)));
        }

        /// <summary>
        /// Only the rule type is checked; form definition flags are not consulted, unlike
        /// IsWebQuery.
        /// </summary>
        internal static bool IsWebAction(PmLib.PolicyRule rule)
        {
            return rule != null &&
                rule is PmLib.PSQueryPolicyRule &&
                rule.Type == PmLib.RuleTypeHandleEnum.WebQueryService;
        }

        /// <summary>
        /// A request's reply as the API's web action result, converted as the web action executor converts a reply.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.webActionResult ConvertWebCommandResults(PmLib.WebCommandResults results)
        {
            return Executors.WebActionExecutor.ConvertResult(results);
        }

        /// <summary>
        /// A form rule whose form definition allows it as an object picker.
        /// </summary>
        internal static bool IsObjectPicker(PmLib.PolicyRule rule)
        {
            // The pattern match is false for null, so null rules need no separate check. Picker is
            // the flag that MapRuleFalgs does not carry into the API flags.
            return rule is PmLib.PSQueryPolicyRule queryRule
                   && queryRule.Type == PmLib.RuleTypeHandleEnum.Form
                   && queryRule.WebFormDefinition != null
                   && queryRule.WebFormDefinition.Flags.HasFlag(PmLib.RulesFlagsEnum.Picker);
        }

        /// <summary>
        /// Extension ids compared against LicenseExtensionInfo.ExtId with List.Contains, which uses
        /// exact, case-sensitive string equality. The list is consulted only when a paid
        /// subscription exists, and because it is a shared mutable static, any change to it affects
        /// every later call.
        /// </summary>
        internal static List<string> ListOfLicensesToShow = new List<string>()
        {
            "Cyverex Software | Administrator | Enterprise",
            "Daltator Administrator | On-Prem Essentials",
            "Daltator | Manage Protect Suite",
            "PM.Ext.ADLDS",
            "PM.Ext.LyncOnPerm"
        };

        /// <summary>
        /// True when at least one valid license is Perpetual, or is TimeLimited or a Trial not
        /// issued to "Trial User" and has a non-blank Expired value. License type and IssuedTo
        /// comparisons are case-sensitive. For example, a valid Trial issued to "Trial User" is not
        /// paid, while the same Trial issued to anyone else with Expired set is. Null input gives
        /// false.
        /// </summary>
        internal static bool HasValidPaidSubscriptions(IEnumerable<LicenseExtensionInfo> licenseInfoCollection)
        {
            bool existAnyValidPaidLicense = false;
            if (licenseInfoCollection == null)
                return existAnyValidPaidLicense;
            // The loop does not stop at the first match; the flag only ever moves from false to
            // true.
            foreach (var l in licenseInfoCollection)
            {
                // Check for Perpetual license
                if (l.Valid && l.LicenseType == "Perpetual")
                {
                    existAnyValidPaidLicense = true;
                }
                // Check for TimeLimited and paid Trial licenses
                if (l.Valid)
                {
                    if (l.LicenseType == "TimeLimited" || (l.LicenseType == "Trial" && l.IssuedTo != "Trial User"))
                    {
                        if (!String.IsNullOrWhiteSpace(l.Expired))
                        {
                            existAnyValidPaidLicense = true;
                        }
                    }
                }
            }
            return existAnyValidPaidLicense;
        }

        /// <summary>
        /// With at least one paid license, only licenses whose ExtId is in ListOfLicensesToShow are
        /// returned. Otherwise every license is returned. The collection is enumerated once by
        /// HasValidPaidSubscriptions and again here, so it must support repeated enumeration. Null
        /// input gives null.
        /// </summary>
        internal static List<licenseSubscription> ConvertLicenseExtensionInfos(IEnumerable<LicenseExtensionInfo> licenseInfoCollection)
        {
            if (HasValidPaidSubscriptions(licenseInfoCollection))  // if exist at least 1 paid license
            {
                return licenseInfoCollection?.ToList()?.Where(l => ListOfLicensesToShow.Contains(l.ExtId))?.Select(ConvertLicenseExtensionInfo)?.ToList();
            }
            else
            {
                return licenseInfoCollection?.Select(ConvertLicenseExtensionInfo)?.ToList();
            }
        }

        /// <summary>
        /// Materializes the converted list immediately. A null element becomes a null
        /// installHistory.
        /// </summary>
        internal static List<installHistory> ConvertInstallHistories(IEnumerable<InstallHistoryItem> installHistoryItems)
        {
            if (installHistoryItems == null)
                return null;
            return installHistoryItems.Select(ConvertInstallHistory)?.ToList();
        }

        /// <summary>
        /// Unlike most converters here, this returns the deferred Select itself, so the conversion
        /// runs each time the result is enumerated.
        /// </summary>
        internal static IEnumerable<managedSystemCounter> ConvertSystemCounters(IEnumerable<JsonSystemCounterValue> counters)
        {
            if (counters == null)
                return null;
            return counters.Select(ConvertSystemCounter);
        }

        /// <summary>
        /// Flattens the general settings into ten notification entries, each flagged IsDefault when
        /// it equals the value from PolicyManagerSettings.GetDefault(). Null input gives an empty
        /// list rather than null.
        /// </summary>
        internal static List<serviceSetting> ConvertPolicyManagerSettings(PolicyManagerSettings generalSettings)
        {
            var result = new List<serviceSetting>();

            if (generalSettings == null)
                return result;

            // The defaults are fetched once per call and are the only reference for every
            // IsDefault flag.
            var defaults = PolicyManagerSettings.GetDefault();

            // Null strings are shown as "" in Value, but IsDefault compares the unconverted
            // values, so null and "" are not treated as equal. Enum, int and bool values are
            // formatted by interpolation, for example SmtpEnableSSL true gives "True". SMTP_Notify
            // reports SmtpNotify when the email type is Smtp and ExoDefaultMailbox otherwise, and
            // its default uses the same choice based on the default email type. SMTP_Credential
            // always shows "X", and only its IsDefault reflects the account name.
            result = new List<serviceSetting>
            {
                new serviceSetting { Id = "MailSettings_UseSMTP", Value = $"{generalSettings.EmailSettingsType}", Section = "notification", IsDefault = defaults.EmailSettingsType == generalSettings.EmailSettingsType },
                new serviceSetting { Id = "MailSettings_EXOSender", Value = generalSettings.ExoSenderMailbox??"", Section = "notification", IsDefault = defaults.ExoSenderMailbox == generalSettings.ExoSenderMailbox },
                new serviceSetting { Id = "MailSettings_EXODefaultMailbox", Value = generalSettings.ExoDefaultMailbox??"", Section = "notification", IsDefault = defaults.ExoDefaultMailbox == generalSettings.ExoDefaultMailbox },
                new serviceSetting { Id = "SMTP_Server", Value = generalSettings.SmtpServerName??"", Section = "notification", IsDefault = defaults.SmtpServerName == generalSettings.SmtpServerName },
                new serviceSetting { Id = "SMTP_Port", Value = $"{generalSettings.SmtpPort}", Section = "notification", IsDefault = defaults.SmtpPort == generalSettings.SmtpPort },
                new serviceSetting { Id = "SMTP_UseSSL", Value = $"{generalSettings.SmtpEnableSSL}", Section = "notification", IsDefault = defaults.SmtpEnableSSL == generalSettings.SmtpEnableSSL },
                new serviceSetting { Id = "SMTP_From", Value = generalSettings.SmtpFrom??"", Section = "notification", IsDefault = defaults.SmtpFrom == generalSettings.SmtpFrom },
                new serviceSetting { Id = "SMTP_Limit", Value = generalSettings.SmtpLimit??"", Section = "notification", IsDefault = defaults.SmtpLimit == generalSettings.SmtpLimit },
                new serviceSetting { Id = "SMTP_Notify", Value = (generalSettings.EmailSettingsType == EmailSettingsTypeEnum.Smtp ? generalSettings.SmtpNotify: generalSettings.ExoDefaultMailbox)??"", Section = "notification", IsDefault = (defaults.EmailSettingsType == EmailSettingsTypeEnum.Smtp ? defaults.SmtpNotify : defaults.ExoDefaultMailbox) == (generalSettings.EmailSettingsType == EmailSettingsTypeEnum.Smtp ? generalSettings.SmtpNotify: generalSettings.ExoDefaultMailbox) },
                new serviceSetting { Id = "SMTP_Credential", Value = "X", Section = "notification", IsDefault = defaults.SmtpAccountName == generalSettings.SmtpAccountName }
            };

            // SmtpAccountPwd is always set to const "X" on the client
            return result;
        }

        /// <summary>
        /// Any rule type other than RetentionRule or PsQueryRAOT, including unrelated ones, maps to
        /// permissionsAddOn.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.automationRuleType MapAutomationRuleType(PmLib.RuleTypeHandleEnum ruleType)
        {
            switch (ruleType)
            {
                case PmLib.RuleTypeHandleEnum.RetentionRule:
                    return Cyverex.Api.OData.Admin.Contracts.Model.automationRuleType.sysAutomation;
                case PmLib.RuleTypeHandleEnum.PsQueryRAOT:
                    return OData.Admin.Contracts.Model.automationRuleType.adminAutomation;
                default:
                    return Cyverex.Api.OData.Admin.Contracts.Model.automationRuleType.permissionsAddOn;
            }
        }

        /// <summary>
        /// No null check: a null category throws NullReferenceException, including during
        /// enumeration in ConvertCategories.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair ConvertCategory(Cyverex.PolicyManager.Common.Category category)
        {
            return new Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair
            {
                Name = category.Name,
                Value = category.Value
            };
        }

        /// <summary>
        /// Each sub-schedule is converted independently of ScheduleType, so every part that is
        /// non-null in the source appears in the result whatever the type. Null input gives null.
        /// </summary>
        internal static OData.Admin.Contracts.Model.schedule ConvertPmSchedule(this PmLib.PmSchedule schedule)
        {
            if (schedule != null)
            {
                return new OData.Admin.Contracts.Model.schedule
                {
                    ScheduleType = MapScheduleType(schedule.ScheduleType),
                    StartDateTime = schedule.StartDateTime,
                    Disabled = schedule.IsDisabled,
                    Hourly = ConvertScheduleHourly(schedule.Hourly),
                    Daily = ConvertScheduleDayly(schedule.Daily),
                    Weekly = ConvertScheduleWeekly(schedule.Weekly),
                    Monthly = ConvertMonthly(schedule.Monthly)
                };
            }
            return null;
        }

        /// <summary>
        /// Comparison ignores case, so "weekly" maps to weekly. Null or any unrecognized string
        /// maps to disabled.
        /// </summary>
        internal static OData.Admin.Contracts.Model.scheduleType MapScheduleType(string type)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals("OneTime", type))
                return OData.Admin.Contracts.Model.scheduleType.onetime;
            if (StringComparer.OrdinalIgnoreCase.Equals("Daily", type))
                return OData.Admin.Contracts.Model.scheduleType.daily;
            if (StringComparer.OrdinalIgnoreCase.Equals("Hourly", type))
                return OData.Admin.Contracts.Model.scheduleType.hourly;
            if (StringComparer.OrdinalIgnoreCase.Equals("Weekly", type))
                return OData.Admin.Contracts.Model.scheduleType.weekly;
            if (StringComparer.OrdinalIgnoreCase.Equals("Monthly", type))
                return OData.Admin.Contracts.Model.scheduleType.monthly;
            return OData.Admin.Contracts.Model.scheduleType.disabled;
        }

        /// <summary>
        /// Copies the hour and minute intervals. Null input gives null.
        /// </summary>
        internal static OData.Admin.Contracts.Model.hourlySchedule ConvertScheduleHourly(PmLib.PmHourlySchedule hourlySchedule)
        {
            if (hourlySchedule != null)
            {
                return new OData.Admin.Contracts.Model.hourlySchedule
                {
                    EveryHourCount = hourlySchedule.EveryHours,
                    EveryMinuteCount = hourlySchedule.EveryMinutes
                };
            }
            return null;
        }

        /// <summary>
        /// Copies only the day interval. Null input gives null.
        /// </summary>
        internal static OData.Admin.Contracts.Model.dailySchedule ConvertScheduleDayly(PmLib.PmDailySchedule daylySchedule)
        {
            if (daylySchedule != null)
            {
                return new OData.Admin.Contracts.Model.dailySchedule
                {
                    EveryDayCount = daylySchedule.EveryDays
                };
            }
            return null;
        }

        /// <summary>
        /// Copies the week interval and maps the weekday flags. Null input gives null.
        /// </summary>
        internal static OData.Admin.Contracts.Model.weeklySchedule ConvertScheduleWeekly(PmLib.PmWeeklySchedule weeklySchedule)
        {
            if (weeklySchedule != null)
            {
                return new OData.Admin.Contracts.Model.weeklySchedule
                {
                    EveryWeekCount = weeklySchedule.EveryWeeks,
                    WeekDay = MapWeekDay(weeklySchedule.WeekDays)
                };
            }
            return null;
        }

        /// <summary>
        /// HasFlag is true only when every bit of All is present, and then the result is just the
        /// all flag, without individual days. Otherwise each day bit is copied across:
        /// Monday|Friday gives monday|friday.
        /// </summary>
        internal static scheduleWeekDayType MapWeekDay(PmLib.PmWeekDayEnum weekDay)
        {
            var result = scheduleWeekDayType.undefined;
            if (weekDay.HasFlag(PmLib.PmWeekDayEnum.All))
                result |= scheduleWeekDayType.all;
            else
            {
                if (weekDay.HasFlag(PmLib.PmWeekDayEnum.Monday))
                    result |= scheduleWeekDayType.monday;
                if (weekDay.HasFlag(PmLib.PmWeekDayEnum.Tuesday))
                    result |= scheduleWeekDayType.tuesday;
                if (weekDay.HasFlag(PmLib.PmWeekDayEnum.Wednesday))
                    result |= scheduleWeekDayType.wednesday;
                if (weekDay.HasFlag(PmLib.PmWeekDayEnum.Thursday))
                    result |= scheduleWeekDayType.thursday;
                if (weekDay.HasFlag(PmLib.PmWeekDayEnum.Friday))
                    result |= scheduleWeekDayType.friday;
                if (weekDay.HasFlag(PmLib.PmWeekDayEnum.Saturday))
                    result |= scheduleWeekDayType.saturday;
                if (weekDay.HasFlag(PmLib.PmWeekDayEnum.Sunday))
                    result |= scheduleWeekDayType.sunday;
            }
            return result;
        }

        /// <summary>
        /// Maps the month flags and the day selection. Null input gives null.
        /// </summary>
        internal static OData.Admin.Contracts.Model.monthlySchedule ConvertMonthly(PmLib.PmMonthlySchedule monthlySchedule)
        {
            if (monthlySchedule != null)
            {
                return new OData.Admin.Contracts.Model.monthlySchedule
                {
                    MonthNumbers = MapMonthNumber(monthlySchedule.MonthNumbers),
                    Days = ConvertMonthlyDays(monthlySchedule.Days)
                };
            }
            return null;
        }

        /// <summary>
        /// Same scheme as MapWeekDay: when every bit of All is present the result is only all.
        /// Otherwise each month bit is copied, so March|June gives march|june.
        /// </summary>
        internal static scheduleMonthType MapMonthNumber(PmLib.PmMonthEnum month)
        {
            var result = scheduleMonthType.undefined;
            if (month.HasFlag(PmLib.PmMonthEnum.All))
                result |= scheduleMonthType.all;
            else
            {
                if (month.HasFlag(PmLib.PmMonthEnum.January))
                    result |= scheduleMonthType.january;
                if (month.HasFlag(PmLib.PmMonthEnum.February))
                    result |= scheduleMonthType.february;
                if (month.HasFlag(PmLib.PmMonthEnum.March))
                    result |= scheduleMonthType.march;
                if (month.HasFlag(PmLib.PmMonthEnum.April))
                    result |= scheduleMonthType.april;
                if (month.HasFlag(PmLib.PmMonthEnum.May))
                    result |= scheduleMonthType.may;
                if (month.HasFlag(PmLib.PmMonthEnum.June))
                    result |= scheduleMonthType.june;
                if (month.HasFlag(PmLib.PmMonthEnum.July))
                    result |= scheduleMonthType.july;
                if (month.HasFlag(PmLib.PmMonthEnum.August))
                    result |= scheduleMonthType.august;
                if (month.HasFlag(PmLib.PmMonthEnum.September))
                    result |= scheduleMonthType.september;
                if (month.HasFlag(PmLib.PmMonthEnum.October))
                    result |= scheduleMonthType.october;
                if (month.HasFlag(PmLib.PmMonthEnum.November))
                    result |= scheduleMonthType.november;
                if (month.HasFlag(PmLib.PmMonthEnum.December))
                    result |= scheduleMonthType.december;
            }
            return result;
        }

        /// <summary>
        /// MapDayOfWeek throws NotSupportedException for out-of-range DayOfWeek values, and that
        /// exception propagates out of this converter.
        /// </summary>
        internal static OData.Admin.Contracts.Model.monthlyDaysSchedule ConvertMonthlyDays(PmLib.PmMonthlyScheduleDays monthlyDaysSchedule)
        {
            if (monthlyDaysSchedule != null)
            {
                return new OData.Admin.Contracts.Model.monthlyDaysSchedule
                {
                    DayNumber = monthlyDaysSchedule.DayNumber,
                    WeekDay = MapDayOfWeek(monthlyDaysSchedule.WeekDay),
                    Type = MapMonthDayType(monthlyDaysSchedule.Type),
                    WeekDayInMonth = MapWeekDayNumber(monthlyDaysSchedule.WeekDayInMonth)
                };
            }
            return null;
        }

        /// <summary>
        /// DayOfWeek has exactly seven named values, so the default branch is reached only by an
        /// out-of-range value cast to DayOfWeek.
        /// </summary>
        internal static scheduleWeekDayType MapDayOfWeek(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Monday: return scheduleWeekDayType.monday;
                case DayOfWeek.Tuesday: return scheduleWeekDayType.tuesday;
                case DayOfWeek.Wednesday: return scheduleWeekDayType.wednesday;
                case DayOfWeek.Thursday: return scheduleWeekDayType.thursday;
                case DayOfWeek.Friday: return scheduleWeekDayType.friday;
                case DayOfWeek.Saturday: return scheduleWeekDayType.saturday;
                case DayOfWeek.Sunday: return scheduleWeekDayType.sunday;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Unrecognized day types map to undefined instead of throwing, unlike MapDayOfWeek.
        /// </summary>
        internal static scheduleMonthDayType MapMonthDayType(PmLib.PmMonthDayType dayType)
        {
            switch (dayType)
            {
                case PmLib.PmMonthDayType.Number: return scheduleMonthDayType.number;
                case PmLib.PmMonthDayType.WeekDay: return scheduleMonthDayType.weekDay;
                default: return scheduleMonthDayType.undefined;
            }
        }

        /// <summary>
        /// Values other than First to Fourth and Last map to undefined.
        /// </summary>
        internal static scheduleMonthWeekNumberType MapWeekDayNumber(PmLib.PmMonthWeekNumberEnum weekNumber)
        {
            if (weekNumber == PmLib.PmMonthWeekNumberEnum.Last) return scheduleMonthWeekNumberType.last;
            if (weekNumber == PmLib.PmMonthWeekNumberEnum.First) return scheduleMonthWeekNumberType.first;
            if (weekNumber == PmLib.PmMonthWeekNumberEnum.Second) return scheduleMonthWeekNumberType.second;
            if (weekNumber == PmLib.PmMonthWeekNumberEnum.Third) return scheduleMonthWeekNumberType.third;
            if (weekNumber == PmLib.PmMonthWeekNumberEnum.Fourth) return scheduleMonthWeekNumberType.fourth;
            return scheduleMonthWeekNumberType.undefined;
        }

        /// <summary>
        /// Null input gives null. The creator type goes through MapActorType, where unknown values
        /// become undefined.
        /// </summary>
        internal static OData.Admin.Contracts.Model.actorInfo ConvertCreatorInfo(this PmLib.CreatorInfo creatorInfo)
        {
            if (creatorInfo != null)
            {
                return new OData.Admin.Contracts.Model.actorInfo
                {
                    DisplayName = creatorInfo.DisplayName,
                    Type = MapActorType(creatorInfo.Type),
                    Tag = creatorInfo.Tag
                };
            }
            return null;
        }

        /// <summary>
        /// Only two identity types have API equivalents. Everything else maps to undefined.
        /// </summary>
        internal static OData.Admin.Contracts.Model.actorType MapActorType(PmLib.CreatorIdentityTypeEnum type)
        {
            if (type == PmLib.CreatorIdentityTypeEnum.CyverexService)
                return OData.Admin.Contracts.Model.actorType.cyverexService;
            if (type == PmLib.CreatorIdentityTypeEnum.WindowsIdentity)
                return OData.Admin.Contracts.Model.actorType.windowsIdentity;
            return OData.Admin.Contracts.Model.actorType.undefined;
        }

        /// <summary>
        /// Copies the command fields and converts the three parameter lists. A null parameter list
        /// stays null, and null parameter entries become null pairs. MapCommandType throws
        /// NotSupportedException for unmapped command types, so one such command stops the whole
        /// conversion.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.command ConvertCommand(PmLib.CmdLetCommand command)
        {
            if (command != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.command
                {
                    DisplayName = command.DisplayName,
                    Command = command.Command,
                    CommandId = command.ExtCommandID,
                    CommandType = MapCommandType(command.CommandType),
                    ExtensionId = command.ExtModuleID,
                    Module = command.Module,
                    ModuleVersion = command.ExtModuleVersion,
                    Order = command.Order,
                    PropertySetName = command.PropertySetName,
                    CommonParameters = command.CommonParameters == null ? null : command.CommonParameters.Select(ConvertCommandParameter).ToList(),
                    Parameters = command.Parameters == null ? null : command.Parameters.Select(ConvertCommandParameter).ToList(),
                    BehaviorParameters = command.BehaviorParameters == null ? null : command.BehaviorParameters.Select(ConvertCommandParameter).ToList()
                };
            }
            return null;
        }

        /// <summary>
        /// Only Unknown, CmdLet and CmdLetExt are mapped. Any other value throws
        /// NotSupportedException.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.commandType MapCommandType(
            PmLib.PsCommandTypeEnum type)
        {
            switch (type)
            {
                case PmLib.PsCommandTypeEnum.Unknown: return Cyverex.Api.OData.Admin.Contracts.Model.commandType.unknown;
                case PmLib.PsCommandTypeEnum.CmdLet: return Cyverex.Api.OData.Admin.Contracts.Model.commandType.cmdLet;
                case PmLib.PsCommandTypeEnum.CmdLetExt: return Cyverex.Api.OData.Admin.Contracts.Model.commandType.cmdLetExt;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Maps ParamName and Value to Name and Value. ExtractPostRules later reads these pairs by
        /// Name. Null input gives null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair ConvertCommandParameter(Cyverex.PolicyManager.Common.CmdLetParamsInfo paramInfo)
        {
            if (paramInfo != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair
                {
                    Name = paramInfo.ParamName,
                    Value = paramInfo.Value
                };
            }
            return null;
        }

        /// <summary>
        /// Unlike most converters here, null input gives an empty webFormDefinition rather than
        /// null. Flags are narrowed by MapRuleFalgs, so Picker does not reach the API. Nested
        /// command lists keep null as null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.webFormDefinition ConvertWebFormDefinition(this PmLib.WebFormDefinition webFormDefinition)
        {
            if (webFormDefinition != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.webFormDefinition
                {
                    DilaogOptions = webFormDefinition.DilaogOptions,
                    CommandDialogTemplate = webFormDefinition.CommandDialogTemplate,
                    Form = webFormDefinition.Form,
                    Schema = webFormDefinition.Schema,
                    Flags = MapRuleFalgs(webFormDefinition.Flags),
                    UpgradeCode = webFormDefinition.UpgradeCode.ToString(),
                    GetObjectPropertiesCommands = webFormDefinition.GetObjectPropertiesCommands == null ? null : webFormDefinition.GetObjectPropertiesCommands.Select(ConvertCommand).ToList(),
                    ValidateCommands = webFormDefinition.ValidateCommands == null ? null : webFormDefinition.ValidateCommands.Select(ConvertCommand).ToList()
                };
            }
            return new OData.Admin.Contracts.Model.webFormDefinition();
        }

        /// <summary>
        /// Only isQueryable and isService are carried over. Other bits are dropped, so
        /// isQueryable|Picker gives isQueryable.
        /// </summary>
        internal static ruleFlagsType MapRuleFalgs(PmLib.RulesFlagsEnum flags)
        {
            ruleFlagsType result = ruleFlagsType.none;
            if (flags.HasFlag(PmLib.RulesFlagsEnum.isQueryable))
                result |= ruleFlagsType.isQueryable;
            if (flags.HasFlag(PmLib.RulesFlagsEnum.isService))
                result |= ruleFlagsType.isService;
            return result;
        }

        /// <summary>
        /// Raw id and value. Null input gives null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.idValuePair ConvertExtSetVal(Cyverex.PolicyManager.Common.ExtSetVal extSetVal)
        {
            if (extSetVal != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.idValuePair
                {
                    Id = extSetVal.Id,
                    Value = extSetVal.Val
                };
            }
            return null;
        }
        /// <summary>
        /// IsDefault is always false here. ConvertExtSetValsSettings uses this when it lacks the
        /// context needed to look up defaults.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.settingValue ConvertExtSetValSetting(Cyverex.PolicyManager.Common.ExtSetVal extSetVal)
        {
            if (extSetVal != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.settingValue
                {
                    Id = extSetVal.Id,
                    Value = extSetVal.Val,
                    IsDefault = false
                };
            }
            return null;
        }

        /// <summary>
        /// No null check: a null input throws NullReferenceException.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair ConvertAdvPv(Cyverex.PolicyManager.Common.AdvPv advPv)
        {
            return new Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair
            {
                Name = advPv.Name,
                Value = advPv.Value
            };
        }

        /// <summary>
        /// Copies override fields, renaming Alt* to Alternative* and GroupName to SettingsGroup.
        /// Nested collections stay null when the source is null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.formSettingOverride ConvertPoShSettingOverride(Cyverex.PolicyManager.Common.PoShSettingOverride formOverride)
        {
            if (formOverride != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.formSettingOverride
                {
                    Id = formOverride.Id,
                    ValuePicker = formOverride.ValuePicker,
                    ValuePickerOptions = formOverride.ValuePickerOptions,
                    AlternativeValuePicker = formOverride.AltValuePicker,
                    AlternativeValuePickerOptions = formOverride.AltValuePickerOptions,
                    SettingsGroup = formOverride.GroupName,
                    SharedPossibleValues = ConvertStringCollection(formOverride.SharedPossibleValues),
                    ExtendedPossibleValues = ConvertAdvPvs(formOverride.ExtendedPossibleValues),
                    ReplacePossibleValues = formOverride.ReplacePossibleValues,
                    ReplaceSharedPossibleValues = formOverride.ReplaceSharedPossibleValues,
                    Mandatory = formOverride.Mandatory,
                    SelectAnyPV = formOverride.SelectAnyPV
                };
            }
            return null;
        }

        /// <summary>
        /// Maps IdentType to IdentityType. Null input gives null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.targetObject ConvertObjectIdenitty(Cyverex.PolicyManager.Common.ObjectIdentity targetObject)
        {
            if (targetObject != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.targetObject
                {
                    Id = targetObject.Id,
                    DisplayName = targetObject.DisplayName,
                    IdentityType = targetObject.IdentType,
                    IdFieldName = targetObject.IdFieldName
                };
            }
            return null;
        }

        /// <summary>
        /// Include and exclude variants share one shape: query rules carry converted commands and
        /// object rules carry target objects. RuleType tells include from exclude. Null input, or
        /// any membership type outside these four, gives null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.membershipRule ConvertMembershipRule(Cyverex.PolicyManager.Common.GroupMembershipRule membershipRule)
        {
            if (membershipRule == null)
                return null;

            switch (membershipRule.Type)
            {
                case MembershipTypenum.IncludeQuery:
                case MembershipTypenum.ExcludeQuery:
                    return new queryMembershipRule
                    {
                        Id = membershipRule.Id.ToString(),
                        Name = membershipRule.Name,
                        Order = membershipRule.Order,
                        RuleType = membershipRule.Type == MembershipTypenum.IncludeQuery ? membershipRuleType.include : membershipRuleType.exclude,
                        QueryCommands = ConvertCommands(membershipRule.RuleQueryCommands)
                    };
                case MembershipTypenum.IncludeObjects:
                case MembershipTypenum.ExcludeObjects:
                    return new objectMembershipRule
                    {
                        Id = membershipRule.Id.ToString(),
                        Name = membershipRule.Name,
                        Order = membershipRule.Order,
                        RuleType = membershipRule.Type == MembershipTypenum.IncludeObjects ? membershipRuleType.include : membershipRuleType.exclude,
                        Objects = ConvertObjectIdenities(membershipRule.Objects)
                    };
                default: return null;
            }
        }

        /// <summary>
        /// Null input gives null. WorkItemExpires becomes WorkItemExpiresInDays, and explicit
        /// approvers become target objects.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.approvalSettings ConvertApprovalSettings(this ApprovalSettings approvalSettings)
        {
            if (approvalSettings != null)
            {
                return new approvalSettings
                {
                    ApprovalByOwnersRequired = approvalSettings.ApprovalByOwnersRequired,
                    WorkItemExpiresInDays = approvalSettings.WorkItemExpires,
                    WorkItemTitle = approvalSettings.WorkItemTitle,
                    Approvers = ConvertObjectIdenities(approvalSettings.ExplicitApprovers)
                };
            }
            return null;
        }

        /// <summary>
        /// Overloads the approval converter by parameter type but returns restriction settings.
        /// MaxPeriod becomes MaxPeriodInHours. Both enum mappers throw NotSupportedException on
        /// unlisted values. Null input gives null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.restrictionSettings ConvertApprovalSettings(this RestrictionSettings restrictionSettings)
        {
            if (restrictionSettings != null)
            {
                return new restrictionSettings
                {
                    MembershipExpiration = MapMembershipExpiration(restrictionSettings.MembershipExpiration),
                    MaxMembersCount = restrictionSettings.MaxMembersCount,
                    CommentRequired = restrictionSettings.CommentRequired,
                    MaxPeriodInHours = restrictionSettings.MaxPeriod,
                    TicketRequired = restrictionSettings.TicketRequired,
                    NonEligibleMemberAction = MapNonEligibleMemberAction(restrictionSettings.NonEligibleMemberAction)
                };
            }
            return null;
        }

        /// <summary>
        /// Three values are mapped; anything else throws NotSupportedException.
        /// </summary>
        internal static membershipExpiration MapMembershipExpiration(MembershipExpiration expiration)
        {
            switch (expiration)
            {
                case MembershipExpiration.NotEnforced: return membershipExpiration.notEnforced;
                case MembershipExpiration.NewMembers: return membershipExpiration.enforcedOnNewMembers;
                case MembershipExpiration.All: return membershipExpiration.enforcedOnAllMembers;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Three values are mapped; anything else throws NotSupportedException.
        /// </summary>
        internal static notEligibleMemberAction MapNonEligibleMemberAction(NonEligibleMemberAction action)
        {
            switch (action)
            {
                case NonEligibleMemberAction.ReportOnly: return notEligibleMemberAction.reportOnly;
                case NonEligibleMemberAction.ReportAndRemove: return notEligibleMemberAction.reportAndRemove;
                case NonEligibleMemberAction.Ignore: return notEligibleMemberAction.ignore;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The Guid-typed Id is sent as its string form. MapNotificationEventType throws for states
        /// it does not cover. Null input gives null.
        /// </summary>
        internal static notificationRule ConvertWorkItemNotificationItem(WorkItemNotificationItem notificationItem)
        {
            if (notificationItem != null)
            {
                return new OData.Admin.Contracts.Model.notificationRule
                {
                    Id = notificationItem.Id.ToString(),
                    Enabled = notificationItem.Enabled,
                    EventType = MapNotificationEventType(notificationItem.State),
                    Recipients = notificationItem.Recipients,
                    Cc = notificationItem.Cc,
                    Bcc = notificationItem.Bcc,
                    From = notificationItem.From,
                    Subject = notificationItem.Subject,
                    Body = notificationItem.Body,
                    Tag = notificationItem.Tag
                };
            }
            return null;
        }

        /// <summary>
        /// An int not defined in WorkItemStateEnum throws before the switch. A defined state that
        /// is not listed below also throws, through the default case.
        /// </summary>
        internal static notificationEventType MapNotificationEventType(int state)
        {
            if (!Enum.IsDefined(typeof(WorkItemStateEnum), state))
                throw new NotSupportedException();
            switch ((WorkItemStateEnum)state)
            {
                case WorkItemStateEnum.ApprovalPendingNew: return notificationEventType.approvalPendingNew;
                case WorkItemStateEnum.ApprovalExpired: return notificationEventType.approvalExpired;
                case WorkItemStateEnum.ApprovalCancelled: return notificationEventType.approvalCancelled;
                case WorkItemStateEnum.ApprovalCompletedRejected: return notificationEventType.approvalCompletedRejected;
                case WorkItemStateEnum.ApprovalPendingEscalated: return notificationEventType.approvalPendingEscalated;
                case WorkItemStateEnum.CertificationPendingEscalated: return notificationEventType.certificationPendingEscalated;
                case WorkItemStateEnum.ApprovalCompletedApproved: return notificationEventType.approvalCompletedApproved;
                case WorkItemStateEnum.ScheduledOpNew: return notificationEventType.scheduledOperationNew;
                case WorkItemStateEnum.ScheduledOpCompleted: return notificationEventType.scheduledOperationCompleted;
                case WorkItemStateEnum.CertificationExpired: return notificationEventType.certificationExpired;
                case WorkItemStateEnum.ScheduledOpCancelled: return notificationEventType.scheduledOperationCancelled;
                case WorkItemStateEnum.CertificationPendingNew: return notificationEventType.certificationPendingNew;
                case WorkItemStateEnum.CertificationCompletedCertified: return notificationEventType.certificationCompletedCertified;
                case WorkItemStateEnum.CertificationCancelled: return notificationEventType.certificationCancelled;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns null both when the config is null and when it has no Children collection.
        /// </summary>
        internal static ICollection<Cyverex.Api.OData.Admin.Contracts.Model.notificationRule> ConvertWorkItemNotificationConfig(this WorkItemNotificationConfig notificationItems)
        {
            if (notificationItems == null)
                return null;
            return notificationItems.Children?.Select(ConvertWorkItemNotificationItem)?.ToList();
        }

        /// <summary>
        /// One sqlSelectResult per row. A null row becomes a null entry.
        /// </summary>
        internal static List<Cyverex.Api.OData.Admin.Contracts.Model.sqlSelectResult> ConvertSqlSelectResult(IEnumerable<List<PpObjVals>> vals)
        {
            if (vals == null)
                return null;
            return vals.Select(ConvertSqlSelectResult)?.ToList();
        }

        /// <summary>
        /// Turns one row into a dictionary keyed by Pn, ignoring case. Two columns whose names
        /// differ only by case make ToDictionary throw ArgumentException, and a null Pn throws
        /// ArgumentNullException.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.sqlSelectResult ConvertSqlSelectResult(IEnumerable<PpObjVals> vals)
        {
            if (vals != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.sqlSelectResult
                {
                    DynamicProperties = vals?.ToDictionary(k => k.Pn, v => (object)v.Pv, StringComparer.OrdinalIgnoreCase)
                };
            }

            return null;
        }

        /// <summary>
        /// Maps Pn and Pv to Name and Value. Null input gives null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair ConvertPpObjVals(PpObjVals vals)
        {
            if (vals != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.nameValuePair { Name = vals.Pn, Value = vals.Pv };
            }

            return null;
        }

        /// <summary>
        /// AdminUnitId is sent in its string form. Null input gives null.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.adminUnit ConvertAdminUnit(AdminUnitWebQuery adminUnit)
        {
            if (adminUnit != null)
                return new OData.Admin.Contracts.Model.adminUnit
                {
                    Id = adminUnit.AdminUnitId.ToString(),
                    Name = adminUnit.Name
                };
            return null;
        }

        /// <summary>
        /// Copies the setting definition, renaming Alt* to Alternative* and GroupName to
        /// SettingsGroup. Null collections stay null, and SpecialFlags are narrowed by
        /// MapSpecialSettingFlags.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.formSettingDefinition ConvertPoShSetting(Cyverex.PolicyManager.Common.PoShSetting poShSetting)
        {
            if (poShSetting != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.formSettingDefinition
                {
                    Id = poShSetting.Id,
                    Name = poShSetting.Name,
                    Syntax = poShSetting.Syntax,
                    Default = poShSetting.Default,
                    Mandatory = poShSetting.Mandatory,
                    ValuePicker = poShSetting.ValuePicker,
                    ValuePickerOptions = poShSetting.ValuePickerOptions,
                    AlternativeValuePicker = poShSetting.AltValuePicker,
                    AlternativeValuePickerOptions = poShSetting.AltValuePickerOptions,
                    Render = poShSetting.Render,
                    PossibleValues = ConvertStringCollection(poShSetting.PossibleValues),
                    SharedPossibleValues = ConvertStringCollection(poShSetting.SharedPossibleValues),
                    ExtendedPossibleValues = ConvertAdvPvs(poShSetting.ExtendedPossibleValues),
                    SelectAnyPV = poShSetting.SelectAnyPV,
                    TopLabel = poShSetting.TopLabel,
                    BottomLabel = poShSetting.BottomLabel,
                    SettingsGroup = poShSetting.GroupName,
                    IsGroupExpanded = poShSetting.IsGroupExpanded,
                    ParentSettingsGroup = poShSetting.ParentGroupName,
                    Flags = MapSpecialSettingFlags(poShSetting.SpecialFlags)
                };
            }
            return null;
        }

        /// <summary>
        /// Only SettingBinaryValue is carried over; all other special flags are dropped.
        /// </summary>
        internal static specialSettingType MapSpecialSettingFlags(SpecialSettingFlagsEnum flags)
        {
            specialSettingType result = specialSettingType.None;
            if (flags.HasFlag(PmLib.SpecialSettingFlagsEnum.SettingBinaryValue))
                result |= specialSettingType.SettingBinaryValue;
            return result;
        }

        /// <summary>
        /// Status depends only on Valid; the Expired value is not consulted. Null input throws
        /// NullReferenceException.
        /// </summary>
        internal static string GetLicenseStatus(LicenseExtensionInfo licenseInfo)
        {
            if (!licenseInfo.Valid)
                return "Expired";
            return "Active";
        }

        /// <summary>
        /// Expired is sent as ExpiresOn. Status is "Active" or "Expired" according to Valid alone.
        /// A null LicenseParameters list stays null, and null parameter entries become null pairs.
        /// </summary>
        internal static Cyverex.Api.OData.Admin.Contracts.Model.licenseSubscription ConvertLicenseExtensionInfo(
            LicenseExtensionInfo licenseInfo)
        {
            if (licenseInfo != null)
            {
                return new OData.Admin.Contracts.Model.licenseSubscription
                {
                    Status = GetLicenseStatus(licenseInfo),
                    IssuedOn = licenseInfo.IssuedOn,
                    Details = licenseInfo.Details,
                    ExpiresOn = licenseInfo.Expired,
                    ExtensionId = licenseInfo.ExtId,
                    ExtensionName = licenseInfo.ExtName,
                    FreewareMode = licenseInfo.FreeWareMode,
                    IssuedTo = licenseInfo.IssuedTo,
                    LicenseParameters = licenseInfo.LicenseParameters?.Select(ConvertPpObjVals)?.ToList(),
                    LicenseType = licenseInfo.LicenseType,
                    KeyId = licenseInfo.Key,
                    TrialKeyId = licenseInfo.TrialKey,
                    Valid = licenseInfo.Valid
                };
            }
            return null;
        }

        /// <summary>
        /// ServerId becomes Id and InstallTime becomes Timestamp. Null input gives null.
        /// </summary>
        internal static installHistory ConvertInstallHistory(InstallHistoryItem historyItem)
        {
            if (historyItem != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.installHistory
                {
                    Id = historyItem.ServerId,
                    Version = historyItem.Version,
                    Timestamp = historyItem.InstallTime
                };
            }
            return null;
        }

        /// <summary>
        /// SystemName becomes ManagedSystemName, and the other fields are copied. Null input gives
        /// null.
        /// </summary>
        internal static managedSystemCounter ConvertSystemCounter(JsonSystemCounterValue counter)
        {
            if (counter != null)
            {
                return new Cyverex.Api.OData.Admin.Contracts.Model.managedSystemCounter
                {
                    Name = counter.Name,
                    ManagedSystemName = counter.SystemName,
                    Count = counter.Count,
                    CollectedDateTime = counter.CollectedDateTime,
                };
            }

            return null;
        }
    }
}
