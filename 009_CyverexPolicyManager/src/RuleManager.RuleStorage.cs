/*
 * Imports, exports, stores and deletes policy rules and rule groups through the database manager,
 * and keeps references between them consistent. ImportRules parses an extension package from XML
 * and may write it to the extensions folder as a password-protected zip. It then reloads the
 * extensions and, under SyncObj, adds the package's Action rules, filling empty variable lists
 * from form defaults, and may finish with a prerequisite check. Before deleting a record,
 * DeleteRule and DeleteGroup remove the target id from other rules, and DeleteRule also removes it
 * from attribute policies and the UsersScope role. AddGroup, DeleteRule, DeleteGroup and
 * UpdateRule call UpdatePlanner after writing, and UpdateRule also recalculates license quotas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Text;
using System.Xml;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Ionic.Zip;
using System.DirectoryServices.AccountManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Returns one of three results. Error carries the exception message when anything outside
        /// the inner rule loop throws. Confirm is returned when the same extension id is installed
        /// with a different version and confirm is false, so the caller must call again with
        /// confirm true. Success is returned otherwise, even if single rules failed to add; its
        /// Details may hold prerequisite-check text. ExtId is set only for extensions that can be
        /// disabled and have settings.
        /// </summary>
        public ExtReturnData ImportRules(string xmlData, bool confirm, PolicyTask input, ExecutionOperationContext exContext)
        {
            ExtReturnData retVal = new ExtReturnData { ReturnType = ExtReturnDataTypeEnum.Error, Details = "" };
            try
            {
                PmExtension ext = PmExtension.FromXml(xmlData);
                string version = ext.Version;
                // The folder string is joined directly to a GUID in "N" format (32 hex digits, no
                // dashes), so the folder value must end with a path separator for the file to land
                // inside it.
                string fileFullname = $"{_modulesLoader.GetExtensionsFolder()}{Guid.NewGuid().ToString("N")}.expkg";
                List<PmExtension> l = GetModules();
                if (l != null && l.Count > 0)
                {
                    PmExtension pmExt = l.Find(p => p.Id == ext.Id);
                    if (pmExt != null)
                    {
                        // Versions are compared as exact strings, so "1.0" installed and "1.00"
                        // imported count as different versions and lead to the confirm or
                        // overwrite path rather than the error.
                        if (pmExt.Version == version)
                        {
                            throw new Exception(Resource.Error_Extensionisalreadyinstalled);
                        }
                        // Nothing has been written yet at this point, so returning Confirm leaves
                        // storage unchanged.
                        if (!confirm)
                        {
                            return new ExtReturnData { ReturnType = ExtReturnDataTypeEnum.Confirm, Details = Resource.Question_AreYouSureOverwrite };
                        }
                        // On a confirmed overwrite the existing module's zip path is reused, so
                        // the new package replaces the old file instead of adding a second one
                        // next to it.
                        fileFullname = _modulesLoader.GetZipFileNamebyExt(ext.Id);
                    }
                }

                // The package is written to disk only when this flag is set: when any of its rules
                // is not an Action rule, or when its id is in the fixed list below.
                bool saveMd5 = false;
                if (ext.BusinessRules != null && ext.BusinessRules.Count != 0)
                {
                    foreach (PSQueryPolicyRule br in ext.BusinessRules)
                    {
                        if (br.Type != RuleTypeHandleEnum.Action)
                        {
                            saveMd5 = true;
                            break;
                        }
                    }
                }

                // These fixed ids are persisted to disk even when every rule they contain is an
                // Action rule.
                if (ext.Id == "Office365Ext" || ext.Id == "PM.Ext.AD" || ext.Id == "PM.Ext.Utils" ||
                    ext.Id == "PM.Ext.Windows" || ext.Id == "PM.Ext.ExchangeOnPrem" || ext.Id == "PM.Ext.LyncOnPerm" ||
                    ext.Id == "GuardianExt" || ext.Id == "OktaExt")
                {
                    saveMd5 = true;
                }

                if (saveMd5)
                {
                    // Writes a single entry named like the package file but with an .xml
                    // extension, holding the raw XML encoded as UTF-16 (Encoding.Unicode). Save
                    // creates or replaces the file at fileFullname.
                    using (ZipFile zip = new ZipFile())
                    {
                        zip.Password = ModulesLoader.GetP();
                        zip.AddEntry(Path.ChangeExtension(fileFullname, ".xml"), xmlData, Encoding.Unicode);
                        zip.Save(fileFullname);
                    }

                    // Every rule id in the package is removed from storage with the static
                    // DbManager.DeleteRule. Unlike this class's DeleteRule, that call does no
                    // module-ownership check, no reference cleanup and no planner update.
                    if (ext.BusinessRules != null && ext.BusinessRules.Count != 0)
                    {
                        foreach (PSQueryPolicyRule br in ext.BusinessRules)
                        {
                            DbManager.DeleteRule(br.RuleId.ToString());
                        }
                    }
                }

                // Runs before the rule loop below, which searches _dicModules for form
                // definitions.
                RefreshExtensions();

                // Exceptions in this block are only traced. The loop stops at the first one, but
                // the method still goes on to report Success.
                try
                {
                    lock (SyncObj)
                    {
                        // The existing-rule snapshot is taken once. It is not re-read after the
                        // upgrade deletions below, and a null result becomes an empty list so Find
                        // can run.
                        List<PolicyRule> exRules = GetRulesList(false) ?? new List<PolicyRule>();
                        if (ext.BusinessRules != null && ext.BusinessRules.Count != 0)
                        {
                            // Holds the ids added by this call. If the package lists the same
                            // RuleId twice, the first entry that AddRule accepts wins and later
                            // duplicates are skipped.
                            List<Guid> proceeded = new List<Guid>();
                            foreach (PSQueryPolicyRule br in ext.BusinessRules)
                            {
                                // Rules with an empty RuleId are neither upgraded nor added.
                                if (br.RuleId != Guid.Empty)
                                {
                                    Guid guid = br.RuleId;
                                    PolicyRule exist = exRules.Find(r => r.RuleId == br.RuleId);

                                    // An existing Action rule is upgraded by deleting it and
                                    // adding it again. enforceDelete is true, so DeleteRule does
                                    // not refuse a rule id that belongs to a loaded module.
                                    // onUpgarde is also true, so references to the rule in other
                                    // rules, attribute policies and the UsersScope role are kept.
                                    if (exist != null && br.Type == RuleTypeHandleEnum.Action)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace(
                                            $"ImportRules>> RuleID: {br.RuleId} already exists. Upgrade it.");

                                        // When the delete reports false, the rule is skipped and
                                        // the next package rule is processed. An exception from it
                                        // ends the whole loop through the catch below.
                                        if (DeleteRule(br.RuleId, true, true) == false)
                                            continue;

                                        // Clearing exist lets the add branch below run for the
                                        // rule that was just deleted.
                                        exist = null;
                                    }

                                    // Only Action rules are added by this loop. Other rule types
                                    // in the package are not written here.
                                    if (exist == null && br.Type == RuleTypeHandleEnum.Action)
                                    {
                                        // SourceExtId is set before the duplicate check, so even a
                                        // skipped duplicate object carries the package id.
                                        br.SourceExtId = ext.Id;
                                        if (proceeded.Contains(guid)) continue;
                                        if (!string.IsNullOrWhiteSpace(br.FormId))
                                        {
                                            // Only the whole string is trimmed before splitting;
                                            // each piece is not. So " A, B " yields "A" and " B",
                                            // and the ordinal lookup below will not match "B". The
                                            // HashSet drops exact duplicates such as "A,A".
                                            HashSet<string> formIds = new HashSet<string>(br.FormId.Trim().Split(','));
                                            List<FormDefinition> forms = new List<FormDefinition>();
                                            foreach (string fId in formIds)
                                            {
                                                FormDefinition f = null;
                                                // Every loaded module and then the package itself
                                                // are searched. A FormId defined in more than one
                                                // source adds one form per source, so forms can hold
                                                // several definitions for one id.
                                                foreach (PmExtension e in _dicModules.Values)
                                                {
                                                    if (e.FormDefinitions != null)
                                                    {
                                                        f = e.FormDefinitions.Find(p => string.CompareOrdinal(p.FormId, fId) == 0);
                                                        if (f != null)
                                                        {
                                                            forms.Add(f);
                                                        }
                                                    }
                                                }
                                                if (ext.FormDefinitions != null)
                                                {
                                                    f = ext.FormDefinitions.Find(p => string.CompareOrdinal(p.FormId, fId) == 0);
                                                    if (f != null)
                                                    {
                                                        forms.Add(f);
                                                    }
                                                }
                                            }

                                            // Defaults are applied only when at least one form was
                                            // found. With none, the rule's variable lists stay as
                                            // they came.
                                            if (forms.Any())
                                            {
                                                // If not initialized, initialize it 
                                                if (br.QueryVarVals == null || br.QueryVarVals.Count == 0)
                                                {
                                                    // Defaults from all found forms are appended in
                                                    // order, but only when the list was null or empty;
                                                    // entries with a blank Default are skipped. Ids are
                                                    // not deduplicated. If two forms both define id P
                                                    // with defaults "1" and "2", QueryVarVals gets P=1
                                                    // and then P=2.
                                                    foreach (FormDefinition f in forms)
                                                    {
                                                        if (f.QueryVariables != null && f.QueryVariables.Count > 0)
                                                        {
                                                            if (br.QueryVarVals == null)
                                                            {
                                                                br.QueryVarVals = new List<ExtSetVal>();
                                                            }

                                                            foreach (PoShSetting p in f.QueryVariables)
                                                            {
                                                                if (!string.IsNullOrWhiteSpace(p.Default))
                                                                {
                                                                    br.QueryVarVals.Add(new ExtSetVal { Id = p.Id, Val = p.Default });
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // If not initialized, initialize it 
                                                if (br.ActionVarVals == null || br.ActionVarVals.Count == 0)
                                                {
                                                    // Action variables follow the same fill rule as
                                                    // query variables: only an empty list is filled, and
                                                    // blank defaults are skipped.
                                                    foreach (FormDefinition f in forms)
                                                    {
                                                        if (f.ActionVariables != null && f.ActionVariables.Count > 0)
                                                        {
                                                            if (br.ActionVarVals == null)
                                                            {
                                                                br.ActionVarVals = new List<ExtSetVal>();
                                                            }

                                                            foreach (PoShSetting p in f.ActionVariables)
                                                            {
                                                                if (!string.IsNullOrWhiteSpace(p.Default))
                                                                {
                                                                    br.ActionVarVals.Add(new ExtSetVal { Id = p.Id, Val = p.Default });
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // If not initialized, initialize it 
                                                if (br.OutputVarVals == null || br.OutputVarVals.Count == 0)
                                                {
                                                    // Output variables follow the same fill rule.
                                                    foreach (FormDefinition f in forms)
                                                    {
                                                        if (f.OutputVariables != null && f.OutputVariables.Count > 0)
                                                        {
                                                            if (br.OutputVarVals == null)
                                                            {
                                                                br.OutputVarVals = new List<ExtSetVal>();
                                                            }

                                                            foreach (PoShSetting p in f.OutputVariables)
                                                            {
                                                                if (!string.IsNullOrWhiteSpace(p.Default))
                                                                {
                                                                    br.OutputVarVals.Add(new ExtSetVal { Id = p.Id, Val = p.Default });
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }


                                        // Creator data from the calling context is set on the rule
                                        // before it is serialized by AddRule.
                                        RulesService.SetCreatorInfo(br, exContext);
                                        // Only a rule that storage accepted is recorded. A
                                        // rejected rule stays absent from proceeded, so a later
                                        // duplicate entry can still try to add it.
                                        if (AddRule(br))
                                        {
                                            proceeded.Add(guid);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception cx)
                {
                    PolicyManagerWindowsService.GetLog().Trace(cx, "[ImportRules]>>");
                }

                // ExtId stays empty unless the extension can be disabled and has at least one
                // setting.
                string extDisabled = string.Empty;
                if (ext.CanBeDisabled && ext.Settings != null && ext.Settings.Count > 0)
                {
                    extDisabled = ext.Id;
                }

                // Success is fixed here. The prerequisite check below can only change Details,
                // never the return type.
                retVal = new ExtReturnData { ReturnType = ExtReturnDataTypeEnum.Success, Details = "", ExtId = extDisabled };

                bool containCheckReqs = false;
                // The check runs only if some script text contains "CheckPreRequirements". The
                // match is ordinal and case-sensitive, and the scan stops at the first hit.
                if (ext.Scripts != null && ext.Scripts.Count > 0)
                {
                    foreach (PoShScript script in ext.Scripts)
                    {
                        if (!string.IsNullOrWhiteSpace(script.ScriptText) && script.ScriptText.IndexOf("CheckPreRequirements", StringComparison.Ordinal) != -1)
                        {
                            containCheckReqs = true;
                            break;
                        }
                    }
                }

                if (containCheckReqs)
                {
                    try
                    {
                        // Check requirements 
                        var runContext = new PolicyRunContext();
                        // Each check gets a fresh context: the current time, a new run id, this
                        // manager, the caller's task and settings freshly read from the database.
                        runContext.CreatedTime = DateTime.Now;
                        runContext.ExecutionRunId = Guid.NewGuid();
                        runContext.DbStorage = _dbManager;
                        runContext.RuleManager = this;
                        runContext.Task = input;
                        runContext.Settings = DbManager.GetSettings(false);
                        ExtResult res = CheckPreRequirements(runContext, ext.Id);
                        // A failed check is still reported as Success, with the failure text in
                        // Details. Callers must look at Details to notice it.
                        if (!res.Result)
                        {
                            retVal = new ExtReturnData { ReturnType = ExtReturnDataTypeEnum.Success, Details = res.Details ?? "", ExtId = extDisabled };
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception during the check is reported the same way, with its message
                        // placed in Details.
                        retVal = new ExtReturnData { ReturnType = ExtReturnDataTypeEnum.Success, Details = ex.Message, ExtId = extDisabled };
                    }
                }


            }
            catch (Exception ex)
            {
                // Any failure outside the inner rule loop lands here, including bad package XML, a
                // same-version reinstall and zip errors. It becomes an Error result instead of
                // being thrown.
                PolicyManagerWindowsService.GetLog().Trace(ex, "ImportRules");
                retVal = new ExtReturnData { ReturnType = ExtReturnDataTypeEnum.Error, Details = ex.Message };

            }
            return retVal;
        }

        /// <summary>
        /// Builds a new package with a random "Auto"-prefixed id, version "1.0" and minimum
        /// requirement "1.0". Ids that are not found, or whose rules are not PSQueryPolicyRule, are
        /// skipped. An id passed twice adds its rule twice. When nothing matches, the method
        /// returns an empty string instead of XML.
        /// </summary>
        public string ExportRules(string extName, IEnumerable<Guid> rulesId)
        {
            List<PolicyRule> all = _dbManager.GetRulesObj();
            PmExtension pmExtension = new PmExtension { Name = extName, Version = "1.0", Id = $"Auto{Guid.NewGuid().ToString("N")}", BusinessRules = new List<PSQueryPolicyRule>(), Requirements = new PoRequirements { PMmin = "1.0" } };
            foreach (Guid toSaveId in rulesId)
            {
                PolicyRule toSave = all.Find(p => p.RuleId == toSaveId);
                if (toSave != null && toSave is PSQueryPolicyRule)
                {
                    pmExtension.BusinessRules.Add((PSQueryPolicyRule)toSave);
                }
            }

            if (pmExtension.BusinessRules.Count > 0)
            {
                return pmExtension.ToXml();
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the rule list from the database manager on each call.
        /// </summary>
        public List<PolicyRule> GetRulesList(bool cached = true)
        {
            return _dbManager.GetRulesObj();
        }
        
        public List<PolicyRule> GetGroupsList()
        {
            return _dbManager.GetGroupsObj();
        }


        /// <summary>
        /// Stores the rule's XML under its id string. Unlike AddGroup, it does not call
        /// UpdatePlanner.
        /// </summary>
        public bool AddRule(PolicyRule policyRule)
        {
            return _dbManager.AddRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
        }

        public bool AddGroup(PolicyRule policyRule)
        {
            // The planner is refreshed whatever the storage result, and that result is then
            // returned.
            bool ret = _dbManager.AddGroup(policyRule.RuleId.ToString(), policyRule.ToXml(false));
            UpdatePlanner();
            return ret;
        }

        /// <summary>
        /// Removes one rule id from every attribute policy definition and from the UsersScope role,
        /// saving each store at most once and only when something changed. An empty Guid skips the
        /// attribute-policy part, but the role part still runs.
        /// </summary>
        private void DeleteRuleFromAttrPolAndDel(Guid webRule)
        {
            PolicyManagerWindowsService.GetLog().Trace($"DeleteRuleFromAttrPolAndDel>>: {webRule}");
            AttributePolicyHolder aph = _dbManager.GetAttributePolicyInfo();
            if (webRule != Guid.Empty && aph != null && aph.AttributePolies != null && aph.AttributePolies.Count > 0)
            {
                bool needUpdate = false;
                foreach (AttributePolicySectionData apd in aph.AttributePolies)
                {
                    if (apd.AttributePolicyDefinition != null && apd.AttributePolicyDefinition.Count > 0)
                    {
                        foreach (AttributePolicyDefinition ad in apd.AttributePolicyDefinition)
                        {
                            // Contains guards the write flag; RemoveAll then strips every copy of
                            // the id, not just the first.
                            if (ad.WebQueries != null && ad.WebQueries.Count > 0 && ad.WebQueries.Contains(webRule))
                            {
                                ad.WebQueries.RemoveAll(o => o == webRule);
                                needUpdate = true;
                            }

                            if (ad.Actions != null && ad.Actions.Count > 0 && ad.Actions.Contains(webRule))
                            {
                                ad.Actions.RemoveAll(o => o == webRule);
                                needUpdate = true;
                            }
                        }
                    }
                }

                if (needUpdate)
                {
                    _dbManager.SaveAttributePolicyInfo(aph);
                }
            }


            List<RoleData> roles = _dbManager.GetRoles();
            if (roles != null)
            {
                // Find returns only the first role of type UsersScope, so only that role is
                // cleaned.
                RoleData findRoleUserssScope = roles.Find(z => z.RoleType == RoleTypeEnum.UsersScope);
                if (findRoleUserssScope != null && findRoleUserssScope.RoleDefinition != null && findRoleUserssScope.RoleDefinition.Count > 0)
                {
                    bool needUpdate = false;
                    foreach (RoleDefinition rd in findRoleUserssScope.RoleDefinition)
                    {
                        if (rd.Scope != null && rd.Scope.AttributeSecurityDefinition != null && rd.Scope.AttributeSecurityDefinition.Count > 0)
                        {
                            foreach (AttributePolicyDefinition ad in rd.Scope.AttributeSecurityDefinition)
                            {
                                if (ad.WebQueries != null && ad.WebQueries.Count > 0 && ad.WebQueries.Contains(webRule))
                                {
                                    ad.WebQueries.RemoveAll(o => o == webRule);
                                    needUpdate = true;
                                }

                                if (ad.Actions != null && ad.Actions.Count > 0 && ad.Actions.Contains(webRule))
                                {
                                    ad.Actions.RemoveAll(o => o == webRule);
                                    needUpdate = true;
                                }
                            }
                        }
                    }

                    if (needUpdate)
                    {
                        _dbManager.UpdateRole(findRoleUserssScope);
                    }
                }

            }

            PolicyManagerWindowsService.GetLog().Trace("DeleteRuleFromAttrPolAndDel<<");
        }


        /// <summary>
        /// Removes a rule after cleaning references to it. Unless enforceDelete is true, a rule id
        /// listed by any loaded module makes it throw a FaultException naming that module, and
        /// nothing is changed. The return value is the storage delete result.
        /// </summary>
        public bool DeleteRule(Guid ruleId, bool enforceDelete = false, bool onUpgarde = false)
        {
            if (enforceDelete == false)
            {
                List<PmExtension> l = GetModules();
                if (l != null)
                {
                    foreach (PmExtension m in l)
                    {
                        if (m.BusinessRules != null && m.BusinessRules.Count > 0)
                        {
                            foreach (PSQueryPolicyRule br in m.BusinessRules)
                            {
                                if (br.RuleId == ruleId)
                                {
                                    throw new FaultException(string.Format(Resource.Error_CantDeleteRuleFromExtension, m.Name));
                                }
                            }
                        }
                    }
                }
            }

            // Reference cleanup changes other stored rules, so it is skipped during an upgrade,
            // when the same id is added again right after.
            if (onUpgarde == false)
            {
                foreach (PolicyRule rule in GetRulesList(true))
                {
                    bool needUpdate = false;
                    PSQueryPolicyRule psRule = rule as PSQueryPolicyRule;
                    if (psRule != null && psRule.RelatedRulesToRun != null && psRule.RelatedRulesToRun.Count > 0)
                    {
                        try
                        {
                            // The loop walks backwards so that RemoveAt(i) only shifts entries
                            // already visited. With three entries where index 1 matches, removing
                            // it leaves index 0 still to be checked correctly.
                            for (int i = psRule.RelatedRulesToRun.Count - 1; i >= 0; i--)
                            {
                                // The run-rule parameter is matched by name without regard to
                                // case; entries without it, or with a blank value, are left alone.
                                CmdLetParamsInfo rInfo = psRule.RelatedRulesToRun[i].Parameters.Find(f => string.Compare(f.ParamName, CyverexRunRuleId, StringComparison.OrdinalIgnoreCase) == 0);
                                if (rInfo != null && !string.IsNullOrWhiteSpace(rInfo.Value))
                                {
                                    // The parameter value is XML. The Id attribute of the first
                                    // RunRuleSection element names the target rule. A missing
                                    // element or a non-GUID id throws and ends the scan for this
                                    // rule, but removals already made are kept and still saved
                                    // below.
                                    using (XmlReader reader = XmlReader.Create(new StringReader(rInfo.Value)))
                                    {
                                        reader.ReadToFollowing("RunRuleSection");
                                        reader.MoveToAttribute("Id");
                                        string tRuleId = reader.ReadContentAsString();
                                        PolicyManagerWindowsService.GetLog().Trace("RuleID: {0}", tRuleId);
                                        Guid tCheckGuidRuleId = Guid.Parse(tRuleId);
                                        if (ruleId == tCheckGuidRuleId)
                                        {
                                            needUpdate = true;
                                            psRule.RelatedRulesToRun.RemoveAt(i);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteRule>>");
                        }
                    }

                    // Only Compound rules have their ReusableActions list cleaned, and every copy
                    // of the id is removed.
                    if (psRule != null && psRule.Type == RuleTypeHandleEnum.Compound && psRule.ReusableActions != null && psRule.ReusableActions.Contains(ruleId))
                    {
                        psRule.ReusableActions.RemoveAll(z => z == ruleId);
                        needUpdate = true;
                    }

                    if (rule.Categories != null && rule.Categories.Count > 0)
                    {
                        // A MigratedRuleId category whose value matches the id (case-insensitive)
                        // triggers removal of all MigratedRuleId categories on that rule, not only
                        // the matching one.
                        Category cat = rule.Categories.Find(c => c.Name == "MigratedRuleId" && string.Compare(c.Value, ruleId.ToString(), true) == 0);
                        if (cat != null)
                        {
                            PolicyManagerWindowsService.GetLog().Trace($"Clear  MigratedRuleId>>: {rule.RuleId} ");
                            needUpdate = true;
                            rule.Categories.RemoveAll(v => v.Name == "MigratedRuleId");
                        }
                    }

                    // Each changed rule is written once through UpdateRule, which also refreshes
                    // the planner and quotas for that rule.
                    if (needUpdate)
                    {
                        UpdateRule(rule);
                    }
                }


                // Rules are read again after the updates above. Attribute policies and the role
                // are cleaned only when the rule being deleted is of Web or Compound type.
                List<PolicyRule> l = _dbManager.GetRulesObj();
                if (l != null)
                {
                    PolicyRule ent = l.Find(x => x.RuleId == ruleId && (x.Type == RuleTypeHandleEnum.Web || x.Type == RuleTypeHandleEnum.Compound));

                    if (ent != null)
                    {
                        DeleteRuleFromAttrPolAndDel(ruleId);
                    }
                }

            }

            // The planner is refreshed after the delete, whatever the storage result.
            var ret = _dbManager.DeleteRule(ruleId.ToString());
            UpdatePlanner();
            return ret;
        }

        /// <summary>
        /// Does the same related-run cleanup as DeleteRule, matching the group id, but has no
        /// ownership check and no category, reusable-action, attribute-policy or role cleanup.
        /// </summary>
        public bool DeleteGroup(Guid groupId)
        {
            foreach (PolicyRule rule in GetRulesList(true))
            {
                bool needUpdate = false;
                PSQueryPolicyRule psRule = rule as PSQueryPolicyRule;
                if (psRule != null && psRule.RelatedRulesToRun != null && psRule.RelatedRulesToRun.Count > 0)
                {
                    try
                    {
                        for (int i = psRule.RelatedRulesToRun.Count - 1; i >= 0; i--)
                        {
                            CmdLetParamsInfo rInfo = psRule.RelatedRulesToRun[i].Parameters.Find(f => string.Compare(f.ParamName, CyverexRunRuleId, StringComparison.OrdinalIgnoreCase) == 0);
                            if (rInfo != null && !string.IsNullOrWhiteSpace(rInfo.Value))
                            {
                                using (XmlReader reader = XmlReader.Create(new StringReader(rInfo.Value)))
                                {
                                    reader.ReadToFollowing("RunRuleSection");
                                    reader.MoveToAttribute("Id");
                                    string tRuleId = reader.ReadContentAsString();
                                    PolicyManagerWindowsService.GetLog().Trace("RuleID: {0}", tRuleId);
                                    Guid tCheckGuidRuleId = Guid.Parse(tRuleId);
                                    if (groupId == tCheckGuidRuleId)
                                    {
                                        needUpdate = true;
                                        psRule.RelatedRulesToRun.RemoveAt(i);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteGroup>>");
                    }
                }


                if (needUpdate)
                {
                    UpdateRule(rule);
                }
            }

            var ret = _dbManager.DeleteGroup(groupId.ToString());
            UpdatePlanner();
            return ret;
        }

        /// <summary>
        /// Acts only on rules whose id, or source template id, is one of two shared query rule ids.
        /// Other rules return at once.
        /// </summary>
        public static void RecalucalteQuota(PolicyRule policyRule, DbManager dbManager)
        {
            if (policyRule.RuleId != SharedGuids.WebQueryAdUsersRuleId &&
                policyRule.RuleId != SharedGuids.WebQueryOffice365ActiveUsersRuleId &&
                policyRule.SourceTemplateRuleId != SharedGuids.WebQueryAdUsersRuleId &&
                policyRule.SourceTemplateRuleId != SharedGuids.WebQueryOffice365ActiveUsersRuleId)
            {
                return;
            }

            KeyValuePair<DateTime, LicenseQuotaData> data = dbManager.GetLicenseQuotaData(policyRule.RuleId.ToString());
            // Nothing is done when no stored quota data exists for this rule or it has no records.
            if (data.Value != null && data.Value.Data != null && data.Value.Data.Count > 0)
            {
                PSQueryPolicyRule webQueryPolicyRule = policyRule as PSQueryPolicyRule;
                if (webQueryPolicyRule != null && webQueryPolicyRule.QueryVarVals != null && webQueryPolicyRule.QueryVarVals.Count > 0)
                {
                    ExtSetVal item = webQueryPolicyRule.QueryVarVals.Find(x => x.Id == "FormLicenseQuota");
                    // The FormLicenseQuota value is parsed only if it contains "RootNode",
                    // compared without regard to case.
                    if (item != null && !string.IsNullOrWhiteSpace(item.Val) && item.Val.IndexOf("RootNode", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        string xmlData = item.Val;
                        try
                        {
                            ConfigFileLicenseQuotaRootNodeSer cfLicenseQuotaRootNode = ConfigFileLicenseQuotaRootNodeSer.FromXml(xmlData);

                            if (cfLicenseQuotaRootNode != null && cfLicenseQuotaRootNode.Enabled && cfLicenseQuotaRootNode.Children != null && cfLicenseQuotaRootNode.Children.Count > 0)
                            {
                                foreach (ConfigFileLicenseQuotaNodeSer node in cfLicenseQuotaRootNode.Children)
                                {
                                    string skuId = node.Id;
                                    int quota = node.Quota;
                                    // Each configured node updates the stored record with the same
                                    // SkuId; nodes with no record are ignored, and records without
                                    // a node keep their values.
                                    LicenseQuotaDataRecord quotaDataRecord = data.Value.Data.Find(w => w.SkuId == skuId);
                                    if (quotaDataRecord != null)
                                    {
                                        quotaDataRecord.Quota = quota;
                                        // Free is clamped at zero. A quota of 10 with 4 assigned
                                        // gives 6; a quota of 10 with 12 assigned gives 0.
                                        quotaDataRecord.Free = Math.Max(quotaDataRecord.Quota - quotaDataRecord.Assigned, 0);
                                    }
                                }

                                // The data is saved with the current time whenever the root node
                                // is enabled and has children, even if no record matched.
                                dbManager.UpdateLicenseQuota(policyRule.RuleId.ToString(), data.Value, DateTime.Now);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A parse or save error is traced and the rule update goes on.
                            PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateRule|");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the rule's XML, then refreshes quota data and the planner. The storage result is
        /// returned, and the later steps run whether or not the write succeeded.
        /// </summary>
        public bool UpdateRule(PolicyRule policyRule)
        {
            bool ret = _dbManager.UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
            if (policyRule.RuleId == SharedGuids.ResetPasswordRuleId)
            {
                // For the reset-password rule, the cached ResetPasswordDescription is cleared
                // under a lock on this instance.
                lock (this)
                {
                    ResetPasswordDescription = null;
                }
            }

            RecalucalteQuota(policyRule, _dbManager);
            UpdatePlanner();
            return ret;
        }
    }
}
