/*
 * Pushes changes from an extension's template web rules into the stored rules derived from them,
 * and merges a newly shipped rule with the rule already installed. UpdateRelatedWebRules visits
 * every rule whose SourceTemplateRuleId names the template and replaces its commands and form
 * settings. It adds only the variable values that are missing, applies value migrations gated by
 * upgrade code or database version, rebuilds ReusableActions and the post-run rule list, and saves
 * each rule. GetPostRuleId reads a command's target rule id and is the key for removing duplicate
 * post-run rules here and in MergreOutputForWebAction. UtilsForms caches form ids used when
 * merging FormId lists, and FixOnCompare strips fields from a rule in place.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.PSExecution;
using Cyverex.PolicyManager.Common.XMLProcessors;
using Cyverex.PolicyManager.Plugins.ServiceMessages.PM;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml;
using Ionic.Zip;
using System.Xml.XPath;
using System.ComponentModel;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager :IDisposable
    {
        /// <summary>
        /// Each entry of lst whose SourceTemplateRuleId equals src.RuleId must be a
        /// PSQueryPolicyRule, because the foreach casts it. Matching entries are changed in place
        /// and then written to the database one by one, so a failure partway leaves earlier rules
        /// saved.
        /// </summary>
        private void UpdateRelatedWebRules(List<PolicyRule> lst, PSQueryPolicyRule src, bool resetPostRunRules)
        {
            // FindAll returns a separate list, so the loop walks a fixed set even though the
            // matched rule objects themselves are changed.
            foreach (PSQueryPolicyRule tr in lst.FindAll(o => o.SourceTemplateRuleId == src.RuleId))
            {
                // Command lists are replaced wholesale from the template through
                // ObjectCopier.Clone, while the scalar and form fields below are assigned
                // directly.
                tr.PreCommands = ObjectCopier.Clone(src.PreCommands);
                tr.PostCommands = ObjectCopier.Clone(src.PostCommands);
                tr.ActionCommands = ObjectCopier.Clone(src.ActionCommands);
                tr.QueryCommands = ObjectCopier.Clone(src.QueryCommands);
                tr.EnabledInFreeWareMode = src.EnabledInFreeWareMode;
                tr.IdField = src.IdField;
                tr.FormOverrides = src.FormOverrides;
                tr.HelpURL = src.HelpURL;
                tr.CommandEnabledExpression = src.CommandEnabledExpression;
                tr.PreviewColumns = src.PreviewColumns;
                // A blank FormId in the template leaves the derived rule's own form id as it was.
                if (!string.IsNullOrWhiteSpace(src.FormId))
                {
                    tr.FormId = src.FormId;
                }

                // The variable value merge only adds: a value whose Id already exists in tr keeps
                // its current Val. For example, tr holding {A} and src holding {A, B} ends with A
                // unchanged and a copy of B added.
                if (src.ActionVarVals != null)
                {
                    if (tr.ActionVarVals == null)
                    {
                        tr.ActionVarVals = new List<ExtSetVal>();
                    }
                    foreach (var av in src.ActionVarVals)
                    {
                        if (tr.ActionVarVals.Find(o => o.Id == av.Id) == null)
                        {
                            tr.ActionVarVals.Add(ObjectCopier.Clone(av));
                            PolicyManagerWindowsService.GetLog().Trace("UpdateRelatedWebRules-> ActionVarVals + >{0}:{1}", av.Id, av.Val);
                        }
                    }
                }

                // All the migrations inside this block compare tr.WebFormDefinition.UpgradeCode.
                // That code is overwritten from src further down, so they must run first, or they
                // would only ever see the new code.
                if (src.QueryVarVals != null)
                {
                    if (tr.QueryVarVals == null)
                    {
                        tr.QueryVarVals = new List<ExtSetVal>();
                    }
                    foreach (var av in src.QueryVarVals)
                    {
                        if (tr.QueryVarVals.Find(o => o.Id == av.Id) == null)
                        {
                            tr.QueryVarVals.Add(ObjectCopier.Clone(av));
                            PolicyManagerWindowsService.GetLog().Trace("UpdateRelatedWebRules-> QueryVarVals + >{0}:{1}", av.Id, av.Val);
                        }
                    }

                    // Rules whose id string appears in _clearFormSelectPropertiesForADWebQueries
                    // get one fixed query value emptied when the derived form's upgrade code is
                    // below 72.
                    if (_clearFormSelectPropertiesForADWebQueries.Contains(src.RuleId.ToString()))
                    {
                        if (tr.WebFormDefinition != null && tr.WebFormDefinition.UpgradeCode < 72)
                        {
                            ExtSetVal extSetVal = tr.QueryVarVals.Find(o => o.Id.CompareTo("b7200ea7-4cb1-44b2-bba6-89c12e40671e") == 0);
                            if (extSetVal != null)
                                extSetVal.Val = string.Empty;
                        }
                    }

                    // The dictionary maps a rule id string to an upgrade code threshold. Below it,
                    // the template's value under one id is copied into the derived rule's value
                    // under a different id.
                    if (_dicReplaceFormPropertiesToDisplayList.ContainsKey(src.RuleId.ToString()))
                    {
                        if (tr.WebFormDefinition != null)
                        {
                            // With a threshold of 50, a derived form at code 40 gets the copy,
                            // while one at code 50 or higher does not.
                            if (tr.WebFormDefinition.UpgradeCode < _dicReplaceFormPropertiesToDisplayList[src.RuleId.ToString()])
                            {
                                ExtSetVal s = src.QueryVarVals.Find(o => o.Id.CompareTo("54128ab2-8767-4bed-bf04-777fc9a23dfb") == 0);
                                if (s != null)
                                {
                                    ExtSetVal extSetVal = tr.QueryVarVals.Find(o => o.Id.CompareTo("ce7978bd-a18e-4e70-ad33-9aabdfa5dd13") == 0);
                                    if (extSetVal != null)
                                        extSetVal.Val = s.Val;
                                }
                            }
                        }
                    }

                    // For the pending tasks query rule, forms older than upgrade code 33 have one
                    // value set to the literal text "$Null", not to an empty or null string.
                    if (src.RuleId.CompareTo(Cyverex.PolicyManager.Common.Misc.SharedGuids.PendingTasksWebQueryRuleId) == 0)
                    {
                        if (tr.WebFormDefinition != null)
                        {
                            if (tr.WebFormDefinition.UpgradeCode < 33)
                            {
                                ExtSetVal s = tr.QueryVarVals.Find(o => o.Id.CompareTo("f9647a86-fc9f-4068-8642-c9a321d293e4") == 0);
                                if (s != null)
                                {
                                    s.Val = "$Null";
                                }
                            }
                        }
                    }

                    // This migration is gated on the configuration database version and not on the
                    // form's upgrade code. Three rule ids use the threshold 413 and two use 431,
                    // and the version is read again for each matched rule.
                    if (((src.RuleId.CompareTo(Guid.Parse("8ad4e508-8adc-4ef2-8c0d-754fa2cad602")) == 0 ||
                          src.RuleId.CompareTo(Guid.Parse("5f25aada-8db1-4ca4-a60a-b80ef2409dd4")) == 0 ||
                          src.RuleId.CompareTo(Guid.Parse("d7107290-0bbc-4700-ab7e-c2af05769422")) == 0) &&
                         DbManager.GetVersion(Common.DbType.ConfigurationDb) < 413) ||
                        ((src.RuleId.CompareTo(Guid.Parse("c0bb82a2-c44e-4a71-b4f6-b564f8a45c02")) == 0 ||
                          src.RuleId.CompareTo(Guid.Parse("da7cea67-c0ed-4c0f-9746-b53eaca10e14")) == 0) &&
                         DbManager.GetVersion(Common.DbType.ConfigurationDb) < 431))
                    {
                        // Both lookups must succeed, a value in the template and the target value
                        // in the derived rule, or nothing is changed.
                        ExtSetVal s = src.QueryVarVals.Find(o => o.Id.CompareTo("070fe277-a74e-45b1-bfc3-516adbb01e3b") == 0);
                        if (s != null)
                        {
                            ExtSetVal extSetVal = tr.QueryVarVals.Find(o => o.Id.CompareTo("c821b333-fb3f-4f3a-93ac-6223d3a159c0") == 0);
                            if (extSetVal != null)
                                extSetVal.Val = s.Val;
                        }
                    }

                    // Unlike the checks above, these conditions test the template's own upgrade
                    // code, src.WebFormDefinition.UpgradeCode. The threshold is 49 for the first
                    // id and 37 for the three organizational unit pickers.
                    if ((src.RuleId.CompareTo(Guid.Parse("d7107290-0bbc-4700-ab7e-c2af05769422")) == 0 && src.WebFormDefinition.UpgradeCode < 49) ||
                        (src.RuleId.CompareTo(Common.Misc.SharedGuids.OrganizationalUnitsWebPickerRuleId) == 0 && src.WebFormDefinition.UpgradeCode < 37) ||
                        (src.RuleId.CompareTo(Common.Misc.SharedGuids.OrganizationalUnitsMoveWebPickerRuleId) == 0 && src.WebFormDefinition.UpgradeCode < 37) ||
                        (src.RuleId.CompareTo(Common.Misc.SharedGuids.OrganizationalUnitsTrustedWebPickerRuleId) == 0 && src.WebFormDefinition.UpgradeCode < 37))
                    {
                        ExtSetVal s = src.QueryVarVals.Find(o => o.Id.CompareTo("7fd9426b-4668-45e8-9623-0bba0071f7bc") == 0);
                        if (s != null)
                        {
                            ExtSetVal extSetVal = tr.QueryVarVals.Find(o => o.Id.CompareTo("fd6bc70d-16a2-423c-acbb-0870e21128b2") == 0);
                            if (extSetVal != null)
                                extSetVal.Val = s.Val;
                        }
                    }

                    // For these two rules, the derived value is set to "*" when the derived form
                    // is older than code 43 and the template merely contains the other value id.
                    // The template value's content is not used.
                    if (src.RuleId.CompareTo(Guid.Parse("c0bb82a2-c44e-4a71-b4f6-b564f8a45c02")) == 0 ||
                        src.RuleId.CompareTo(Guid.Parse("da7cea67-c0ed-4c0f-9746-b53eaca10e14")) == 0)
                    {
                        if (tr.WebFormDefinition != null && tr.WebFormDefinition.UpgradeCode < 43)
                        {
                            if (src.QueryVarVals.Find(o => o.Id.CompareTo("e97622e6-1011-4bf9-8af3-968df474cf87") == 0) != null)
                            {
                                ExtSetVal extSetVal = tr.QueryVarVals.Find(o => o.Id.CompareTo("51eaf1eb-f271-4ea9-8e2d-2c9e78cc4579") == 0);
                                if (extSetVal != null)
                                    extSetVal.Val = "*";
                            }
                        }
                    }
                }

                // Output values follow the same add-only merge as action and query values.
                if (src.OutputVarVals != null)
                {
                    if (tr.OutputVarVals == null)
                    {
                        tr.OutputVarVals = new List<ExtSetVal>();   
                    }
                    foreach (var av in src.OutputVarVals)
                    {
                        if (tr.OutputVarVals.Find(o => o.Id == av.Id) == null)
                        {
                            tr.OutputVarVals.Add(ObjectCopier.Clone(av));
                            PolicyManagerWindowsService.GetLog().Trace("UpdateRelatedWebRules-> OutputVarVals + >{0}:{1}", av.Id, av.Val);
                        }
                    }
                }

                // The dictionary key is the derived rule's SourceTemplateRuleId, which equals
                // src.RuleId here. The name is overwritten only while the old form upgrade code is
                // below that rule's threshold.
                if (ListOfRulesToRewriteNameOnUpdagre.ContainsKey(tr.SourceTemplateRuleId) && tr.WebFormDefinition != null &&
                        tr.WebFormDefinition.UpgradeCode < ListOfRulesToRewriteNameOnUpdagre[tr.SourceTemplateRuleId])
                {
                    tr.Name = src.Name;
                }

                // This is evaluated before the form definition copy below, so the threshold is
                // compared with the derived rule's old upgrade code.
                if (ListOfRulesToRewriteActionsListOnUpdagre.ContainsKey(tr.SourceTemplateRuleId) && tr.WebFormDefinition != null &&
                        tr.WebFormDefinition.UpgradeCode < ListOfRulesToRewriteActionsListOnUpdagre[tr.SourceTemplateRuleId])
                {
                    // UpgradeRelatedWebActions keeps actions that the derived rule has but the
                    // template lacks, placing each one next to the action it followed.
                    tr.ReusableActions = UpgradeRelatedWebActions(tr, src);
                    PolicyManagerWindowsService.GetLog().Trace("UpdateRelatedWebRules tr | " + JsonConvert.SerializeObject(tr));
                    PolicyManagerWindowsService.GetLog().Trace("UpdateRelatedWebRules src | " + JsonConvert.SerializeObject(src));
                    PolicyManagerWindowsService.GetLog().Trace("UpdateRelatedWebRules | tr.ReusableActions | "+JsonConvert.SerializeObject(tr.ReusableActions));
                }


                // The post-run list is rebuilt only when tr already has entries and src has a
                // list. Otherwise tr.RelatedRulesToRun stays as it was, even if src has entries.
                var RelatedRulesList = new List<CmdLetCommand>();
                var RelatedRulesIdList = new List<Guid>();
                // Entries are keyed by GetPostRuleId, and entries that yield Guid.Empty are
                // dropped. With resetPostRunRules false, tr [X, Y] and src [Y, Z] give [X, tr's Y,
                // Z]. With it true they give [src's Y, Z].
                if (tr.RelatedRulesToRun != null && src.RelatedRulesToRun != null && tr.RelatedRulesToRun.Count > 0)
                {
                    if (!resetPostRunRules)
                    {
                        foreach (CmdLetCommand k in tr.RelatedRulesToRun)
                        {
                            Guid l = GetPostRuleId(k);
                            if (l != Guid.Empty && !RelatedRulesIdList.Contains(l))
                            {
                                RelatedRulesIdList.Add(l); 
                                RelatedRulesList.Add(k);
                            }
                        }
                    }
                    foreach (CmdLetCommand m in src.RelatedRulesToRun)
                    {
                        Guid n = GetPostRuleId(m);
                        if (n != Guid.Empty && !RelatedRulesIdList.Contains(n))
                        {
                            RelatedRulesIdList.Add(n);
                            RelatedRulesList.Add(m);
                        }
                    }
                    tr.RelatedRulesToRun = RelatedRulesList;
                }

                // Copying UpgradeCode here marks the derived form as current, so the migrations
                // above will not fire for it again.
                if (src.WebFormDefinition != null)
                {
                    // A derived rule without a form definition gets a new one, which then takes
                    // the template's values.
                    if (tr.WebFormDefinition == null)
                    {
                        tr.WebFormDefinition = new WebFormDefinition();
                    }
                    tr.WebFormDefinition.Form = src.WebFormDefinition.Form;
                    tr.WebFormDefinition.Schema = src.WebFormDefinition.Schema;
                    tr.WebFormDefinition.DilaogOptions = src.WebFormDefinition.DilaogOptions;
                    tr.WebFormDefinition.Flags = src.WebFormDefinition.Flags;
                    tr.WebFormDefinition.UpgradeCode = src.WebFormDefinition.UpgradeCode;
                    tr.WebFormDefinition.CommandDialogTemplate = src.WebFormDefinition.CommandDialogTemplate;
                    tr.CommandVisibleExpression = src.CommandVisibleExpression;
                    tr.CommandEnabledExpression = src.CommandEnabledExpression;
                    // Property and validation commands are replaced only when the template has
                    // them; a null in the template keeps the derived rule's commands.
                    if (src.WebFormDefinition.GetObjectPropertiesCommands != null)
                    {
                        tr.WebFormDefinition.GetObjectPropertiesCommands = ObjectCopier.Clone(src.WebFormDefinition.GetObjectPropertiesCommands);
                    }
                    if (src.WebFormDefinition.ValidateCommands != null)
                    {
                        tr.WebFormDefinition.ValidateCommands = ObjectCopier.Clone(src.WebFormDefinition.ValidateCommands);
                    }
                }
                // Each derived rule is saved right after its own changes, serialized with
                // ToXml(false) and keyed by the string form of its RuleId.
                DbManager.UpdateRule(tr.RuleId.ToString(), tr.ToXml(false));
                PolicyManagerWindowsService.GetLog().Trace($"UpdateRelatedWebRules-> RuleId:{tr.RuleId.ToString()}");
            }
        }

        /// <summary>
        /// The cache is filled on first use from the business rules of the module with Id
        /// "PM.Ext.Utils". If no modules or no matching forms are found, the list stays empty and
        /// the search runs again on the next access.
        /// </summary>
        private List<string> UtilsForms
        {
            get
            {
                if (_utilsForms.Count > 0)
                {
                    return _utilsForms;
                }

                List<PmExtension> modules = GetModules();
                if (modules != null)
                {
                    var utilsModule = modules.Find(u => u.Id == "PM.Ext.Utils");
                    if (utilsModule != null && utilsModule.BusinessRules != null)
                    {
                        foreach (PSQueryPolicyRule r in utilsModule.BusinessRules)
                        {
                            // Only PmWebForm rules with a non-blank FormId count, and each form id
                            // is stored once.
                            if (r.Type == RuleTypeHandleEnum.PmWebForm && string.IsNullOrWhiteSpace(r.FormId) == false && !_utilsForms.Contains(r.FormId))
                            {
                                _utilsForms.Add(r.FormId);
                            }
                        }
                    }
                }
                return _utilsForms;
            }
        }

        /// <summary>
        /// Returns a new list and leaves both rules unchanged. Old actions missing from the
        /// template are anchored to the action before them; anchorless ones go first, then the
        /// template's actions, and the anchored ones are inserted after their anchors. Example: old
        /// [A, C1, B] and template [A, B, D] give customAdd [(C1, A)] and the result [A, C1, B, D].
        /// </summary>
        private static List<Guid> UpgradeRelatedWebActions(PSQueryPolicyRule oldRule, PSQueryPolicyRule extRule)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpgradeRelatedWebActions");
            List<KeyValuePair<Guid, Guid>> customAdd = new List<KeyValuePair<Guid, Guid>>();
            List<Guid> NewReusableActions = new List<Guid>();
            Guid lastGuid = Guid.Empty;
            if (oldRule.ReusableActions != null)
            {
                foreach (Guid r in oldRule.ReusableActions)
                {
                    // Delimiters are skipped without updating lastGuid, so an action after a
                    // delimiter is anchored to the action before that delimiter.
                    if (r == Cyverex.PolicyManager.Common.Misc.SharedGuids.DelimiterId)
                    {
                        continue;
                    }
                    // Find on a List of Guid returns default(Guid), which is Guid.Empty, when
                    // nothing matches, so this test means "not in the template".
                    if (extRule.ReusableActions.Find(re => re == r) == Guid.Empty)
                    {
                        customAdd.Add(new KeyValuePair<Guid, Guid>(r, lastGuid));
                    }
                    // lastGuid also advances over custom actions, so consecutive custom actions
                    // chain. For old [A, C1, C2] and template [A], C2 is anchored to C1.
                    lastGuid = r;
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("customeradd | " + JsonConvert.SerializeObject(customAdd));

            // When the template has no ReusableActions, the returned list is empty.
            if (extRule.ReusableActions != null)
            {
                // Custom actions anchored to Guid.Empty were at the top of the old list, or came
                // only after delimiters, and they keep the top positions.
                List<Guid> topElements = customAdd.Where(z => z.Value == Guid.Empty).Select(f => f.Key).ToList();
                if (topElements.Count > 0)
                {
                    foreach (var tp in topElements)
                    {
                        NewReusableActions.Add(tp);
                        PolicyManagerWindowsService.GetLog().Trace($"customeradd top {tp}");
                    }
                    customAdd.RemoveAll(z => z.Value == Guid.Empty);
                }
                foreach (Guid d in extRule.ReusableActions)
                {
                    // Delimiters are added every time they occur. Any other action is added only
                    // once, which keeps the template's order.
                    if (d == Cyverex.PolicyManager.Common.Misc.SharedGuids.DelimiterId || !NewReusableActions.Contains(d))
                    {
                        NewReusableActions.Add(d);
                    }
                }

                // customAdd is walked in the old list's order, so a chained anchor is already
                // inserted when its follower is placed. For [A] with (C1, A) and (C2, C1), the
                // list becomes [A, C1] and then [A, C1, C2].
                foreach (KeyValuePair<Guid, Guid> c in customAdd)
                {
                    // FindIndex takes the first occurrence of the anchor. An anchor that is no
                    // longer present sends the action to the end.
                    int index = NewReusableActions.FindIndex(v => v == c.Value);
                    if (index != -1)
                    {
                        NewReusableActions.Insert(index+1, c.Key);
                        PolicyManagerWindowsService.GetLog().Trace($"customeradd insert {index} | {c.Key}");
                    }
                    else
                    {
                        NewReusableActions.Add(c.Key);
                        PolicyManagerWindowsService.GetLog().Trace($"customeradd insert {index} | {c.Key}");
                    }
                }
            }

            return NewReusableActions;
        }

        /// <summary>
        /// Merges the installed rule existRule into the incoming rule extRule, changing only
        /// extRule. Each of the three merges runs only when both sides have data and the installed
        /// side is non-empty.
        /// </summary>
        private void MergreOutputForWebAction(PSQueryPolicyRule extRule, PSQueryPolicyRule existRule)
        {
            List<CmdLetCommand> RelatedRulesList = new List<CmdLetCommand>();
            List<CmdLetCommand> PostCommands = new List<CmdLetCommand>();

            // The incoming post commands come first. An installed command is appended only if none
            // already matches both its ExtCommandID and its DisplayName, compared
            // case-insensitively.
            if (existRule.PostCommands != null && extRule.PostCommands != null && existRule.PostCommands.Count > 0)
            {
                PostCommands.AddRange(extRule.PostCommands);
                foreach (CmdLetCommand er in existRule.PostCommands)
                {
                    if (PostCommands.Find(o => (string.Compare(o.ExtCommandID, er.ExtCommandID, StringComparison.OrdinalIgnoreCase) == 0) && 
                                                (string.Compare(o.DisplayName, er.DisplayName, StringComparison.OrdinalIgnoreCase) == 0)) == null)
                    {
                        PostCommands.Add(er);
                    }
                }
                extRule.PostCommands = PostCommands;
            }

            string[] property = null;
            List<string> NewForms = new List<string>();
            // FormId holds a comma-separated list with spaces removed. The incoming ids are kept,
            // and installed ids are added only if they are utility forms. For example, incoming
            // "F1, F2" and installed "F2,U1,X", with U1 a utility form, give "F1,F2,U1".
            if (!string.IsNullOrWhiteSpace(existRule.FormId) && !string.IsNullOrWhiteSpace(extRule.FormId))
            {
                property = extRule.FormId.Replace(" ", "").Split(',');
                foreach (string r in property)
                {
                    if (!string.IsNullOrWhiteSpace(r) && !NewForms.Contains(r.Trim()))
                    {
                        NewForms.Add(r.Trim());
                    }
                }

                property = existRule.FormId.Replace(" ", "").Split(',');
                foreach (string r in property)
                {
                    if (!string.IsNullOrWhiteSpace(r) && !NewForms.Contains(r.Trim()))
                    {
                        if (UtilsForms.Contains(r.Trim()))
                        {
                            NewForms.Add(r);
                        }
                    }
                }
                extRule.FormId = string.Join<string>(",", NewForms.ToArray());
            }

            List<Guid> RelatedRulesIdList = new List<Guid>();
            // Here the installed post-run rules come first, so for a duplicate target id the
            // installed entry is kept and the incoming one dropped. Entries that yield Guid.Empty
            // are dropped.
            if (existRule.RelatedRulesToRun != null && extRule.RelatedRulesToRun != null && existRule.RelatedRulesToRun.Count > 0)
            {
                foreach (CmdLetCommand k in existRule.RelatedRulesToRun)
                {
                    Guid l = GetPostRuleId(k);
                    if (l != Guid.Empty && !RelatedRulesIdList.Contains(l))
                    {
                        RelatedRulesIdList.Add(l);
                        RelatedRulesList.Add(k);
                    }
                }
                foreach (CmdLetCommand m in extRule.RelatedRulesToRun)
                {
                    Guid n = GetPostRuleId(m);
                    if (n != Guid.Empty && !RelatedRulesIdList.Contains(n))
                    {
                        RelatedRulesIdList.Add(n);
                        RelatedRulesList.Add(m);
                    }
                }
                extRule.RelatedRulesToRun = RelatedRulesList;
            }
        }

        /// <summary>
        /// Finds the parameter named by CyverexRunRuleId, compared case-insensitively, treats its
        /// value as XML, and reads the Id attribute of the first RunRuleSection element, as in
        /// &lt;RunRuleSection Id="{guid}" /&gt;. A null command, no parameters, a blank value or
        /// any exception along the way gives Guid.Empty, which callers treat as "skip this entry".
        /// </summary>
        public static Guid GetPostRuleId(CmdLetCommand cmd)
        {
            if (cmd == null || cmd.Parameters == null || cmd.Parameters.Count == 0)
            {
                return Guid.Empty;
            }
            try
            {
                XmlReader xmlReader;

                var t = cmd.Parameters.Find(f => String.Compare(f.ParamName, CyverexRunRuleId, StringComparison.OrdinalIgnoreCase) == 0);
                if (t == null || string.IsNullOrWhiteSpace(t.Value))
                {
                    return Guid.Empty;
                }

                using (xmlReader = XmlReader.Create(new StringReader(t.Value)))
                {
                    xmlReader.ReadToFollowing("RunRuleSection");
                    xmlReader.MoveToAttribute("Id");
                    string guid = xmlReader.ReadContentAsString();
                    PolicyManagerWindowsService.GetLog().Trace("RuleID: {0}", guid);
                    return Guid.Parse(guid);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only traced, so a malformed parameter shows up only in the log
                // and as an empty id.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetPostRuleId");
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Removes the ContinueOnError and DisabledRule behavior parameters from each command in
        /// place and returns the same list. A null list stays null, and an empty list is returned
        /// unchanged.
        /// </summary>
        private List<CmdLetCommand> FixOnCompareCommands(List<CmdLetCommand> inData)
        {
            if (inData == null)
            {
                return null;
            }

            if (inData.Count > 0)
            {
                foreach (CmdLetCommand infodata in inData)
                {
                    if (infodata.BehaviorParameters != null)
                    {
                        infodata.BehaviorParameters.RemoveAll(l => l.ParamName == "ContinueOnError");
                        infodata.BehaviorParameters.RemoveAll(l => l.ParamName == "DisabledRule");
                    }
                }
            }
            return inData;
        }

        /// <summary>
        /// Changes src itself rather than a copy: the creator info is reset to a new empty
        /// instance, and every command list, including RelatedRulesToRun, loses the two behavior
        /// parameters.
        /// </summary>
        private PSQueryPolicyRule FixOnCompare(PSQueryPolicyRule src)
        {
            src.CreatorInfo = new CreatorInfo();
            src.PreCommands = FixOnCompareCommands(src.PreCommands);
            src.QueryCommands = FixOnCompareCommands(src.QueryCommands);
            src.ActionCommands = FixOnCompareCommands(src.ActionCommands);
            src.PostCommands = FixOnCompareCommands(src.PostCommands);
            src.RelatedRulesToRun = FixOnCompareCommands(src.RelatedRulesToRun);
            return src;
        }
    }
}
