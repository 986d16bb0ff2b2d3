/*
 * Answers host-side queries about policy rules, virtual attributes, license profiles and
 * rule-usage statistics, reading its data through the rule and settings manager held in
 * `_dbManager`. Rule lookups parse the caller's string id with Guid.Parse, search the list from
 * GetRulesObj(), and usually cast the match to PSQueryPolicyRule, so a rule of another type counts
 * as not found. The static methods take the manager as a parameter, and the instance methods of
 * the same name pass `_dbManager` to them. Several instance methods return null, an empty string
 * or an empty collection when `_dbManager` is null.
 */
using Cyverex.PolicyManager.Common;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Management.Automation.Host;
using System.Security.Principal;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;
using System.IO;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.WinService;
using System.Text;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        /// <summary>
        /// Matches each key of attrValues to a virtual attribute definition by name, ignoring case,
        /// and converts its value according to that definition's type. Keys with no definition are
        /// dropped. The resulting list, which may be empty, goes to the manager in one call
        /// together with the object id, target system and tag.
        /// </summary>
        public bool UpdateVirtualAttributes(string objectId, Hashtable attrValues, VaSystemEnum targetSystem, string tag)
        {
            bool result = false;
            PolicyManagerWindowsService.GetLog().Trace("UpdateVirtualAttributes>>");

            var vaInfos = new List<VaData>();
            var metaInfos = _dbManager.GetVirtualAttributes();

            if (attrValues != null && attrValues.Count > 0)
            {
                foreach (DictionaryEntry metaEntry in attrValues)
                {
                    // Both sides are lowercased, so a key "Dept" matches a definition named
                    // "dept". If several definitions differ only in case, Find returns the first
                    // of them.
                    string attrId = metaEntry.Key.ToString().ToLower();

                    VirtualAttribute metaInfo = metaInfos.Find(z => z.Name.ToLower() == attrId);

                    if (metaInfo != null)
                    {
                        VaData vaData = new VaData { AttrId = metaInfo.AttributeId, Type = metaInfo.Type };

                        // Only "true" or "1", in any case, give 1. Null, blank, "0", "yes" and
                        // every other text give 0.
                        if (metaInfo.Type == VaTypeEnum.Boolean)
                        {
                            if (!String.IsNullOrWhiteSpace((string)metaEntry.Value) &&
                                (String.Compare((string)metaEntry.Value, "true", true) == 0 || string.Compare((string)metaEntry.Value, "1", true) == 0))
                            {
                                vaData.ValueInt = 1;
                            }
                            else
                            {
                                vaData.ValueInt = 0;
                            }
                        }

                        if (metaInfo.Type == VaTypeEnum.String)
                        {
                            // Null stays null through the conditional access, and "  abc " becomes
                            // "abc".
                            vaData.ValueStr = ((string)metaEntry.Value)?.Trim();
                        }

                        if (metaInfo.Type == VaTypeEnum.Integer)
                        {
                            long intValue = 0;
                            // A blank or missing value stores a null integer rather than 0.
                            if (string.IsNullOrWhiteSpace(metaEntry.Value as string))
                            {
                                vaData.ValueInt = null;
                            }
                            else
                            {
                                // When parsing fails, intValue stays 0, so "abc" or "4.5" is
                                // stored as 0. The parse result is only written to the trace,
                                // while "42" stores 42.
                                var parseResult = long.TryParse((string)metaEntry.Value, out intValue);
                                PolicyManagerWindowsService.GetLog().Trace("Parse Int result: {0} - {1}", parseResult, intValue);
                                vaData.ValueInt = intValue;
                            }
                        }
                        // A definition of any other type is still added, carrying only AttrId and
                        // Type.
                        vaInfos.Add(vaData);
                    }
                }
            }

            if (_dbManager != null)
            {
                // Without a manager the result stays false.
                result = _dbManager.UpdateVirtualAttributes(objectId, vaInfos, targetSystem, tag);
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateVirtualAttributes<<");
            return result;
        }

        /// <summary>
        /// Builds a table of virtual attribute definitions keyed by lowercase name. When names
        /// clash after lowercasing, the first definition is kept. The table is empty when there is
        /// no manager.
        /// </summary>
        public Hashtable GetVirtualAttributeInfo()
        {
            var result = new Hashtable();
            if (_dbManager != null)
            {
                List<VirtualAttribute> vaInfos = _dbManager.GetVirtualAttributes();
                foreach (var vaInfo in vaInfos)
                {
                    if (!result.ContainsKey(vaInfo.Name.ToLower()))
                        result.Add(vaInfo.Name.ToLower(), vaInfo);
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a rule to the AD users view rule that shares its first label, or to itself when it
        /// already is one of the AD users or Office 365 active users views. Returns empty for a
        /// blank id or when nothing matches.
        /// </summary>
        public string GetSourceLicenceQuotaView(string ruleId)
        {
            if (string.IsNullOrWhiteSpace(ruleId))
                return string.Empty;

            // Throws FormatException if the id is not GUID text.
            Guid ruleIdGuid = Guid.Parse(ruleId);

            List<PolicyRule> rules = _dbManager.GetRulesObj();

            // skip Web-QueryAD-UsersView rules whose form scope is not set
            List<PolicyRule> excludedScopeItemRules = new List<PolicyRule>();
            // Builds the list of candidate rules. The AD users view template, and rules created
            // from it, are dropped when their FormScope query value is blank, "($Null)" or
            // "$Null". Rules without a FormScope entry are kept.
            foreach (var policyRule in rules)
            {
                // Rules that are not PSQueryPolicyRule give null here and are kept in the list.
                PSQueryPolicyRule ruleObj = policyRule as PSQueryPolicyRule;
                if (policyRule.RuleId == SharedGuids.WebQueryAdUsersRuleId || policyRule.SourceTemplateRuleId == SharedGuids.WebQueryAdUsersRuleId)
                {
                    if (ruleObj?.QueryVarVals != null)
                    {
                        ExtSetVal filterScope = ruleObj.QueryVarVals.Find(zx => zx.Id == "FormScope");
                        if (filterScope != null && (String.IsNullOrWhiteSpace(filterScope.Val) || filterScope.Val == "($Null)" || (filterScope.Val == "$Null")))
                            continue;
                    }
                }

                excludedScopeItemRules.Add(policyRule);
            }


            // The requested rule must itself pass the filter above and be a PSQueryPolicyRule;
            // otherwise the method returns empty.
            PSQueryPolicyRule policyRuleObj = excludedScopeItemRules.Find(z => z.RuleId == ruleIdGuid) as PSQueryPolicyRule;

            if (policyRuleObj != null)
            {
                // if the original rule is of type Web-QueryAD-UsersView, Web-QueryOffice365-ActiveUsersView - return itself
                if (policyRuleObj.RuleId == SharedGuids.WebQueryOffice365ActiveUsersRuleId ||
                    policyRuleObj.SourceTemplateRuleId == SharedGuids.WebQueryOffice365ActiveUsersRuleId ||
                    policyRuleObj.RuleId == SharedGuids.WebQueryAdUsersRuleId ||
                    policyRuleObj.SourceTemplateRuleId == SharedGuids.WebQueryAdUsersRuleId
                    )
                    return policyRuleObj.RuleId.ToString();
                else
                {
                    //otherwise try to find "standard"
                    if (_listOfrelatedRules.Contains(ruleIdGuid) || (policyRuleObj.SourceTemplateRuleId != Guid.Empty && _listOfrelatedRules.Contains(policyRuleObj.SourceTemplateRuleId)))
                    {
                        // Only the first label is used; a rule without labels gets an empty
                        // result.
                        string label = string.Empty;
                        if (policyRuleObj.Labels != null && policyRuleObj.Labels.Count > 0)
                            label = policyRuleObj.Labels[0];

                        if (!string.IsNullOrWhiteSpace(label))
                        {
                            // Returns the first remaining AD users view rule carrying the same
                            // label. For example, a rule labelled "Sales" maps to the AD users
                            // view also labelled "Sales".
                            PSQueryPolicyRule qp = excludedScopeItemRules.Find(z => z.Labels != null && z.Labels.Contains(label) && (z.RuleId == SharedGuids.WebQueryAdUsersRuleId || z.SourceTemplateRuleId == SharedGuids.WebQueryAdUsersRuleId)) as PSQueryPolicyRule;
                            if (qp != null)
                            {
                                return qp.RuleId.ToString();
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }

        public string GetRuleSettingValue(string ruleId, string settingsId)
        {
            return IntGetRuleSettingValue(_dbManager, ruleId, settingsId);
        }

        /// <summary>
        /// Looks up a setting by id in the rule's query values, then its action values, then its
        /// output values. The first list that holds the id wins, even if the value there is empty.
        /// A missing setting gives an empty string.
        /// </summary>
        public static string IntGetRuleSettingValue(DbManager dbManager, string ruleId, string settingsId)
        {
            Guid ruleIdGuid = Guid.Parse(ruleId);

            PSQueryPolicyRule policyRuleObj = dbManager.GetRulesObj().Find(z => z.RuleId == ruleIdGuid) as PSQueryPolicyRule;
            // When the rule is not held locally and this node is a replication subscriber, the
            // value is requested from the publisher.
            if (policyRuleObj == null && dbManager.GetReplicationSettings(false).ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                List<AdvPv>  resultPv = ExecuteOnPublisher(dbManager, "GetRuleSettingValue", new List<AdvPv>() {
                    new AdvPv { Name = "RuleId",  Value = ruleId}, 
                    new AdvPv { Name = "id",  Value = settingsId}
                });

                if (resultPv != null && resultPv.Count > 0)
                {
                    // Only the first "Result" entry is examined, because both branches inside the
                    // loop return. Its value is JSON-encoded text and is decoded back to a string.
                    // If the publisher returns no result, the method falls through and returns
                    // empty.
                    List<AdvPv> resultsPvs = resultPv.FindAll(x => x.Name == "Result");
                    if (resultsPvs != null && resultsPvs.Count > 0)
                    {
                        foreach (var pv in resultsPvs)
                        {
                            if (!string.IsNullOrWhiteSpace(pv.Value))
                            {
                                return JsonConvert.DeserializeObject<string>(pv.Value);
                            }
                            else
                                return string.Empty;
                        }
                    }
                }
            }


            if (policyRuleObj != null)
            {
                if (policyRuleObj.QueryVarVals != null && policyRuleObj.QueryVarVals.Count > 0)
                {
                    ExtSetVal queryobj = policyRuleObj.QueryVarVals.Find(x => x.Id == settingsId);
                    if (queryobj  != null)
                    {
                        return queryobj.Val;
                    }
                }


                if (policyRuleObj.ActionVarVals != null && policyRuleObj.ActionVarVals.Count > 0)
                {
                    ExtSetVal queryobj = policyRuleObj.ActionVarVals.Find(x => x.Id == settingsId);
                    if (queryobj != null)
                    {
                        if (!string.IsNullOrWhiteSpace(queryobj.Val))
                        {
                            // An action value that contains a GenerationExpresionRule element is
                            // XML. CR and LF are removed before parsing, and the rule is rendered
                            // as its expression text.
                            if ((queryobj.Val.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1) || (queryobj.Val.IndexOf(@"<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                            {
                                try
                                {
                                    string resExpr = GenerationExpresionRule.FromXml(queryobj.Val.Trim().Replace("\r", "").Replace("\n", "")).GetGenerationExpression(GeneretionExpressionOutputType.ExpreReplace);
                                    return resExpr;
                                }
                                catch
                                {

                                }
                            }
                        }
                        return queryobj.Val;
                    }
                }

                if (policyRuleObj.OutputVarVals != null && policyRuleObj.OutputVarVals.Count > 0)
                {
                    ExtSetVal queryobj = policyRuleObj.OutputVarVals.Find(x => x.Id == settingsId);
                    if (queryobj != null)
                    {
                        return queryobj.Val;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Lists the property names of the rule's web form schema. The list is empty when the rule
        /// is missing, is not a query rule, or has no schema.
        /// </summary>
        public List<string> GetRuleSchemaProperties(string ruleId)
        {
            Guid ruleIdGuid = Guid.Parse(ruleId);

            PSQueryPolicyRule policyRuleObj = _dbManager.GetRulesObj().Find(z => z.RuleId == ruleIdGuid) as PSQueryPolicyRule;

            if (policyRuleObj?.WebFormDefinition != null && !string.IsNullOrWhiteSpace(policyRuleObj.WebFormDefinition.Schema))
            {
                return AttributePolicyHelprer.GetScemaProperties(policyRuleObj.WebFormDefinition.Schema);
            }

            return new List<string>();
        }


        public string GetInstallPath(string file)
        {
            string assPath = Assembly.GetExecutingAssembly().GetName().CodeBase;

            if (assPath.StartsWith("file:///"))
            {
                assPath = assPath.Remove(0, 8);
            }

            if (!string.IsNullOrWhiteSpace(file))
            {
                // With file "a.txt" the result is the assembly directory followed by "\a.txt"; a
                // blank file name returns only the directory.
                return $"{Path.GetDirectoryName(assPath)}\\{file}";
            }
            else
            {
                return Path.GetDirectoryName(assPath);
            }

        }

        /// <summary>
        /// Returns the id of the template the view was created from, or the view's own id when it
        /// has no template. Returns empty when the view is unknown, is not a query rule, or there
        /// is no manager.
        /// </summary>
        public string GetParentViewByViewId(string viewid)
        {
            if (string.IsNullOrWhiteSpace(viewid))
                return string.Empty;

            if (_dbManager != null)
            {
                Guid viewIdGuid = Guid.Parse(viewid);

                PSQueryPolicyRule rule = _dbManager.GetRulesObj().Find(r => r.RuleId == viewIdGuid) as PSQueryPolicyRule;
                if (rule == null)
                    return string.Empty;

                if (rule.SourceTemplateRuleId != Guid.Empty)
                    return rule.SourceTemplateRuleId.ToString();
                else
                    return rule.RuleId.ToString();
            }

            return string.Empty;
        }

        public string GetLicenseProfileName(string profileId)
        {
            // "*" means no profile is assigned and is shown as "<Not Set>".
            if (profileId == "*")
            {
                return "<Not Set>";
            }

            if (_dbManager != null)
            {
                // Guid.Parse throws on any other non-GUID id. A missing or unnamed profile gives
                // null, not an empty string.
                LicenseProfileData data = _dbManager.GetLicenseProfile(Guid.Parse(profileId));
                if (data != null && !string.IsNullOrWhiteSpace(data.Name))
                {
                    return data.Name;
                }
            }

            return null;
        }

        public LicenseProfilesGeneralSettings GetLicenseProfilesGeneralSettings()
        {
            if (_dbManager != null)
            {
                return _dbManager.GetLicenseProfilesGeneralSettings();
            }

            return null;
        }

        public List<LicenseProfileData> GetLicenseProfiles()
        {
            if (_dbManager != null)
            {
                return _dbManager.GetLicenseProfiles();
            }

            return new List<LicenseProfileData>();
        }

        /// <summary>
        /// Returns the stored dialog options only for DialogOnly rules whose form definition has
        /// non-blank options; in every other case it returns null.
        /// </summary>
        public string GetRuleDilaogOptions(string ruleID)
        {
            if (_dbManager != null)
            {
                Guid ruleGuid = Guid.Parse(ruleID);

                PSQueryPolicyRule rule = _dbManager.GetRulesObj().Find(z => z.RuleId == ruleGuid) as PSQueryPolicyRule;
                if (rule != null && rule.Type == RuleTypeHandleEnum.DialogOnly && rule.WebFormDefinition != null && !String.IsNullOrWhiteSpace(rule.WebFormDefinition.DilaogOptions))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Dialog Oprions:>>{0}", rule.WebFormDefinition.DilaogOptions);
                    return rule.WebFormDefinition.DilaogOptions;
                }
            }

            return null;
        }


        /// <summary>
        /// Doubles each quote so the text can sit inside a quoted CSV field: He said "hi" becomes
        /// He said ""hi"". Null or whitespace input is returned unchanged.
        /// </summary>
        public static string EscapeForCsv(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return str;

            return str.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Builds semicolon-separated usage tables: one for the recent period and one for all time.
        /// The text is written to the trace and also returned.
        /// </summary>
        public static string GetRuleUsageLogText(DbManager dbManager)
        {
            //get rules and groups
            List<PolicyRule> allRules = dbManager.GetRulesObj().ToList();
            // Groups are added to the rules so that ids belonging to groups also resolve to names.
            allRules.AddRange(dbManager.GetGroupsObj().ToList());

            string pdays = "";

            // The archive rule's FormLaterDays value labels the period in the header, and only
            // when both FormExportHistory and FormLaterDays exist. Otherwise the header shows no
            // number of days.
            PolicyRule archiveRule = allRules.Find(z => z.RuleId == SharedGuids.ArchiveRule);
            
            if (archiveRule != null && archiveRule is PSQueryPolicyRule ruleObj && ruleObj.ActionVarVals != null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ArchiveRule>>");
                ExtSetVal expValExportHistory = ruleObj.ActionVarVals.Find(z => z.Id == "FormExportHistory");
                ExtSetVal expValLaterDays = ruleObj.ActionVarVals.Find(z => z.Id == "FormLaterDays");
                if (expValExportHistory != null && expValLaterDays != null)
                {
                    pdays = expValLaterDays.Val;
                    PolicyManagerWindowsService.GetLog().Trace("FormLaterDays: " + expValLaterDays.Val + " | FormExportHistory: " + expValExportHistory.Val);
                }
                PolicyManagerWindowsService.GetLog().Trace("ArchiveRule<<");

            }
            
            StringBuilder logInfo = new StringBuilder();


            logInfo.AppendLine("#Rule Usage statistics");
            // Both dictionaries map a rule id to its run count.
            Dictionary<Guid, long> lastRuns = dbManager.GetLastRuleUsagePeriodInfo();
            Dictionary<Guid, long> totalRuns = dbManager.GetTotalRunsInfo();


            logInfo.AppendLine("Last Rule Runs Days: " + pdays + ">>");
            logInfo.AppendLine("RuleType;RuleId;RuleName;ParentRuleName;RunCount");
            foreach (var item in lastRuns)
            {
                // Entries keyed by Guid.Empty are skipped.
                if (item.Key != Guid.Empty)
                {
                    // An id with no matching rule or group keeps the GUID text as its name and
                    // gets an empty type and parent.
                    string ruleName = item.Key.ToString();
                    string parentRuleName = string.Empty;
                    string type = string.Empty; 
                    PolicyRule fRule = allRules.Find(z => z.RuleId == item.Key);
                    if (fRule != null)
                    {
                        // Data-gathering rules are marked "DG"; other rules show the name of their
                        // Type value.
                        if (fRule.RuleType == RuleTypeEnum.DataGathering)
                        {
                            type = "DG";
                        }
                        else
                        {
                            type = fRule.Type.ToString();
                        }
                        ruleName = fRule.Name;

                        if (fRule.SourceTemplateRuleId != Guid.Empty)
                        {
                            PolicyRule fParentRule = allRules.Find(z => z.RuleId == fRule.SourceTemplateRuleId);
                            if (fParentRule != null) parentRuleName = fParentRule.Name;
                        }
                    }

                    // Name and parent are quoted and escaped, giving lines such as
                    // DG;<id>;"Name";"Parent";5.
                    logInfo.AppendLine($"{type};{item.Key};\"{EscapeForCsv(ruleName)}\";\"{EscapeForCsv(parentRuleName)}\";{item.Value}");
                }
            }
            logInfo.AppendLine("Last Rule Runs <<");

            // This trace holds only the recent-period table. The trace at the end repeats that
            // table together with the all-time table.
            PolicyManagerWindowsService.GetLog().Trace(logInfo.ToString());

            logInfo.AppendLine("Total Rule Runs>>");
            logInfo.AppendLine("RuleType;RuleId;RuleName;ParentRuleName;RunCount");
            foreach (var item in totalRuns)
            {
                if (item.Key != System.Guid.Empty)
                {
                    string ruleName = item.Key.ToString();
                    string parentRuleName = string.Empty;
                    string type = string.Empty;

                    PolicyRule fRule = allRules.Find(z => z.RuleId == item.Key);
                    if (fRule != null)
                    {
                        if (fRule.RuleType == RuleTypeEnum.DataGathering)
                        {
                            type = "DG";
                        }
                        else
                        {
                            type = fRule.Type.ToString();
                        }

                        ruleName = fRule.Name;

                        if (fRule.SourceTemplateRuleId != System.Guid.Empty)
                        {
                            PolicyRule fParentRule = allRules.Find(z => z.RuleId == fRule.SourceTemplateRuleId);
                            if (fParentRule != null) parentRuleName = fParentRule.Name;
                        }
                    }
                    logInfo.AppendLine($"{type};{item.Key};\"{EscapeForCsv(ruleName)}\";\"{EscapeForCsv(parentRuleName)}\";{item.Value}");
                }
            }
            logInfo.AppendLine("Total Rule Runs <<");

            PolicyManagerWindowsService.GetLog().Trace(logInfo.ToString());

            return logInfo.ToString();
        }


        public string GetRuleUsageLogText()
        {
            return GetRuleUsageLogText(_dbManager);
        }

        public Dictionary<string, AttributePolicyDetails> VerifyAccessCheck(string attrPolicy, string ruleID, string cyverexWebViewId, string gcCManagedViewID)
        {
            return VerifyAccessCheckInt(_dbManager, attrPolicy, ruleID, cyverexWebViewId, gcCManagedViewID);
        }


        /// <summary>
        /// Lists the ids of license profiles usable by a web view. These are profiles scoped to all
        /// admin units, or to a set that includes the view's admin unit. Ids are added once each.
        /// </summary>
        public  List<string> GetAvaliableProfilesForWebView(string ruleId)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetAvaliableProfilesForWebView>>: RuleId={0}", ruleId);

            List<string> result = new List<string>();

            // Throws FormatException on a non-GUID id.
            Guid viewIdGuid = Guid.Parse(ruleId);
            PolicyRule rule = _dbManager.GetRulesObj().Find(q => q.RuleId == viewIdGuid);

            // A view without a non-empty admin unit gets an empty list, so even profiles scoped to
            // all admin units are not returned for it.
            if (rule != null && rule.AdminUnitId != null && rule.AdminUnitId.HasValue && rule.AdminUnitId != Guid.Empty)
            {
                List<LicenseProfileData> licenseProfiles = _dbManager.GetLicenseProfiles();
                if (licenseProfiles != null && licenseProfiles.Count > 0)
                {
                    foreach (LicenseProfileData licenseProfileData in licenseProfiles)
                    {
                        if (licenseProfileData.Scope != null)
                        {
                            if (licenseProfileData.Scope.ScopeType == LicenseProfileScopeEnum.AllAdminUnits || (licenseProfileData.Scope.ScopeType == LicenseProfileScopeEnum.SpecifiedAdminUnits && licenseProfileData.Scope.AssignedAdminUnits != null && licenseProfileData.Scope.AssignedAdminUnits.Contains(rule.AdminUnitId.Value)))
                            {
                                if (!result.Contains(licenseProfileData.Id.ToString()))
                                {
                                    result.Add(licenseProfileData.Id.ToString());
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Resolves the attribute policy XML for a rule and a view, then keeps only the entries
        /// whose keys are fields of that rule's action form. Returns null when the policy text is
        /// blank or does not parse to a holder.
        /// </summary>
        public static Dictionary<string, AttributePolicyDetails> VerifyAccessCheckInt(DbManager dbManager, string attrPolicy, string ruleID, string cyverexWebViewId, string gcCManagedViewID)
        {
            PolicyManagerWindowsService.GetLog().Trace("VerifyAccessCheck>>: RuleId={0} CyverexWebViewId={1} GCManagedViewID={2}", ruleID, cyverexWebViewId, gcCManagedViewID);

            Dictionary<string, AttributePolicyDetails> result = null;

            if (!string.IsNullOrWhiteSpace(attrPolicy))
            {
                AttributePolicyHolder policyObj = AttributePolicyHolder.FromXml(attrPolicy);
                if (policyObj != null)
                {
                    string ruleLabel = string.Empty;

                    // A managed view id, when given, takes precedence over the web view id.
                    string viewGuid = cyverexWebViewId;
                    if (!String.IsNullOrWhiteSpace(gcCManagedViewID))
                    {
                        viewGuid = gcCManagedViewID;
                    }

                    if (!String.IsNullOrWhiteSpace(viewGuid) )
                    {
                        Guid viewIdGuid = Guid.Parse(viewGuid);
                        PolicyRule rule = dbManager.GetRulesObj().Find(q => q.RuleId == viewIdGuid);

                        // The view's first label selects the label-specific policy. The two
                        // built-in view ids replace it with fixed labels, whether or not a rule
                        // exists for them.
                        if (rule != null && rule.Labels != null && rule.Labels.Count > 0)
                        {
                            ruleLabel = rule.Labels[0];
                        }

                        if (viewIdGuid == SharedGuids.FakeSelfServiceQuery)
                        {
                            ruleLabel = "Self-Service-Internal";
                        }

                        if (viewIdGuid == SharedGuids.FakeDashBoardsQuery)
                        {
                            ruleLabel = "Dashboards";
                        }
                    }

                    // The match ignores case, so a policy key "Mail" keeps a form field "mail".
                    var filedsIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // The resolution itself happens in GetResultAttributePolicy, which receives
                    // the rule id, the chosen view id and the label.
                    result = GetResultAttributePolicy(policyObj, ruleID, viewGuid, ruleLabel);

                    // Filtering needs a rule id that resolves to a query rule; otherwise the
                    // resolved policy is returned unfiltered.
                    if (result != null && !string.IsNullOrWhiteSpace(ruleID))
                    {
                        List<PolicyRule> rules = dbManager.GetRulesObj();
                        Guid ruleId = Guid.Parse(ruleID);

                        PSQueryPolicyRule policyRule = rules.Find(q => q.RuleId == ruleId) as PSQueryPolicyRule;

                        if (policyRule != null)
                        {
                            // The helper is built over this single rule, and its ActionProperties
                            // are keyed by rule id.
                            AttributePolicyHelprer helper = new AttributePolicyHelprer(new List<PSQueryPolicyRule> { policyRule }, true);

                            if (helper.ActionProperties.ContainsKey(policyRule.RuleId) && helper.ActionProperties[policyRule.RuleId].FormFields != null && helper.ActionProperties[policyRule.RuleId].FormFields.Count > 0)
                            {
                                foreach (FormField field in helper.ActionProperties[policyRule.RuleId].FormFields)
                                {
                                    filedsIds.Add(field.Id);
                                }
                            }

                            // Keys are collected first because removing entries from a Dictionary
                            // while enumerating its Keys throws InvalidOperationException. If the
                            // rule has no form fields, the set stays empty and every entry is
                            // removed.
                            var removeKeys = new List<string>();

                            foreach (var key in result.Keys)
                            {
                                if (!filedsIds.Contains(key))
                                    removeKeys.Add(key);
                            }

                            foreach (var key in removeKeys)
                            {
                                result.Remove(key);
                            }
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("VerifyAccessCheck<<");
            return result;
        }

        public  bool IsExtenedDebugLevel()
        {
            return PolicyManagerWindowsService.IsExtenedDebugLevel();
        }

        public  string GetDebugLevel()
        {
            return PolicyManagerWindowsService.GetDebugLevel();
        }
    }
}
