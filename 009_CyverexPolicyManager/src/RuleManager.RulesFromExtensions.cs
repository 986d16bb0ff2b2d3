/*
 * Brings stored policy rules into line with the business-rule templates that the loaded extensions
 * in _dicModules carry. For each template, CreateBrFromExtensions finds the stored rule with the
 * same RuleId in a list read once at the start. It uses UpgradeCode and an XML comparison to
 * decide whether to replace that rule, and before calling DeleteRule it keeps a copy of the stored
 * rule in recRules. A template with no stored rule left is filled with form defaults and given
 * back the user's schedule, form ids and variable values from that copy, under per-rule upgrade
 * exceptions, then saved with AddRule. newRules stops a RuleId being added twice in one run, and
 * one event-log entry at the end names the rules copied for replacement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Cyverex.Api.Core.Models;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Cache;
using Cyverex.PolicyManager.Common.ExtensionMethods;
using Cyverex.PolicyManager.Common.ManagedReo;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Utils;
using Cyverex.PolicyManager.Gwt;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {

        /// <summary>
        /// The rules list is read before the module check and is not reloaded after DeleteRule or
        /// AddRule, so every template in one run is compared against the stored state as it was
        /// when the method started.
        /// </summary>
        private void CreateBrFromExtensions()
        {
            // busines rules
            List<PolicyRule> rules = GetRulesList(false) ?? new List<PolicyRule>();
            // An empty or null module map ends the method before anything is compared, deleted or
            // logged.
            if (_dicModules == null || _dicModules.Count == 0) return;

            // Holds the RuleIds added in this run. A later template with one of these ids is
            // skipped, so the first extension in _dicModules enumeration order that supplies a
            // RuleId wins.
            List<Guid> newRules = new List<Guid>();
            // Holds copies of stored rules about to be replaced, keyed by RuleId. The stored rule
            // itself is deleted first, so the restore of schedule, form ids and variable values
            // and the final event log all read from these copies.
            Dictionary<Guid, PSQueryPolicyRule> recRules = new Dictionary<Guid, PSQueryPolicyRule>();

            foreach (KeyValuePair<string, PmExtension> item in _dicModules)
            {
                PmExtension pmExt = item.Value;
                if (pmExt.BusinessRules == null || pmExt.BusinessRules.Count == 0) continue;

                // In DebugMode an extension is processed only when the modules loader marks it
                // changed, looked up by its lowercased id. The flag is reset here, so the next
                // call skips the extension until it changes again. An extension with no entry in
                // the map is always processed.
                if (DebugMode)
                {
                    Dictionary<string, ModifyTimeInfo> m = _modulesLoader.GetModifyInfo();
                    string extId = pmExt.Id.ToLower();
                    if (m.ContainsKey(extId))
                    {
                        if (!m[extId].Changed)
                            continue;
                        m[extId].Changed = false;
                    }
                }

                // br is the extension's own list element and not a clone, so SourceExtId, the
                // variable lists and the other fields set below change the template held in
                // _dicModules.
                foreach (PSQueryPolicyRule br in pmExt.BusinessRules)
                {
                    // A template with an empty RuleId cannot be matched to a stored rule and is
                    // ignored.
                    if (br.RuleId == Guid.Empty) continue;
                    if (newRules.Contains(br.RuleId)) continue;

                    // pmBr is taken before any field of br changes, so the ReusableActions
                    // restored further down are the ones the extension shipped.
                    PSQueryPolicyRule pmBr = ObjectCopier.Clone(br);

                    Guid brId = br.RuleId;
                    // The cast yields null both when no stored rule has this id and when the
                    // stored rule is not a PSQueryPolicyRule. Either way the template falls
                    // through to the add path below.
                    PSQueryPolicyRule existsRule = rules.Find(r => r.RuleId == br.RuleId) as PSQueryPolicyRule;

                    // Check if the rule changed
                    if (existsRule != null && (br.Type != RuleTypeHandleEnum.Business || IsPredefinedRule(br)))
                    {
                        // Only a stored rule of a non-business type, or a predefined one, is
                        // considered for replacement. A stored non-predefined business rule keeps
                        // existsRule set, so it is neither replaced nor added again. Web actions,
                        // web queries and predefined rules also need a higher template
                        // UpgradeCode.
                        if (br.Type == RuleTypeHandleEnum.WebAction || br.Type == RuleTypeHandleEnum.WebQuery || IsPredefinedRule(br))
                        {
                            // The defaults of 1 and 0 let the check pass when either side has no
                            // WebFormDefinition. Example: stored 70 and template 72 goes on to the
                            // comparison, while stored 72 and template 72 is skipped.
                            int newCode = 1;
                            int currentCode = 0;
                            if (br.WebFormDefinition != null && existsRule.WebFormDefinition != null)
                            {
                                currentCode = existsRule.WebFormDefinition.UpgradeCode;
                                newCode = br.WebFormDefinition.UpgradeCode;
                            }

                            // In DebugMode the stored code counts as 0, so any template code above
                            // 0 goes on to the comparison.
                            if (DebugMode)
                            {
                                currentCode = 0;
                            }

                            // continue skips this template entirely, so a stored rule that is up
                            // to date is neither compared nor re-added.
                            if (newCode <= currentCode) continue;
                        }

                        // Both sides are cloned and given the same source id, timestamps and empty
                        // modify info, so only differences in content can reach the XML
                        // comparison. The clones are discarded afterwards.
                        PSQueryPolicyRule brClone = ObjectCopier.Clone(br);
                        brClone.SourceTemplateRuleId = Guid.Empty;
                        brClone.WhenCreated = DateTime.Now;
                        brClone.WhenUpdated = null;
                        brClone.ModifyInfo = null;
                        PSQueryPolicyRule rClone = ObjectCopier.Clone(existsRule);
                        rClone.SourceTemplateRuleId = Guid.Empty;
                        rClone.WhenCreated = brClone.WhenCreated;
                        rClone.WhenUpdated = null;
                        rClone.ModifyInfo = null;

                        brClone = FixOnCompare(brClone);
                        rClone = FixOnCompare(rClone);

                        // The ordinal comparison treats any difference in the serialised XML,
                        // including case, as a change. Identical XML leaves existsRule set, so the
                        // stored rule is kept and nothing is added.
                        if (string.CompareOrdinal(brClone.ToXml(false), rClone.ToXml(false)) != 0)
                        {
                            // For web rules the merge works on r, a clone of the stored rule, and
                            // UpdateRelatedWebRules receives the rules list read at the start of
                            // the method.
                            if (br.Type == RuleTypeHandleEnum.WebAction || br.Type == RuleTypeHandleEnum.WebQuery)
                            {
                                //MERGRE OUTPUT
                                PSQueryPolicyRule r = ObjectCopier.Clone(existsRule);
                                bool xclear = false;
                                // For rules listed in UpgradePostRunRulesList, a stored
                                // UpgradeCode below the listed code clears the related rules to
                                // run, and xclear passes that reset on to UpdateRelatedWebRules.
                                // A stored rule with no WebFormDefinition is not cleared here.
                                if (SharedGuids.UpgradePostRunRulesList.ContainsKey(br.RuleId) && r.WebFormDefinition != null && r.WebFormDefinition.UpgradeCode < SharedGuids.UpgradePostRunRulesList[br.RuleId])
                                {
                                    r.RelatedRulesToRun = new List<CmdLetCommand>();
                                    xclear = true;
                                }
                                MergreOutputForWebAction(br, r);
                                UpdateRelatedWebRules(rules, br, xclear);
                            }

                            PolicyManagerWindowsService.GetLog()
                                .Trace($"CreateBrFromExtensions>> RuleID: {br.RuleId} already exists. Upgrade it.");
                            // The stored rule is copied into recRules before it is deleted,
                            // because every later restore of user settings reads from this copy. A
                            // second template with the same RuleId sets the copy of the same
                            // stored rule again.
                            recRules[existsRule.RuleId] = ObjectCopier.Clone(existsRule);
                            // When DeleteRule fails, the template is skipped and the stored rule
                            // stays. Its copy remains in recRules, though, so its name still
                            // appears in the final event log.
                            if (!DeleteRule(br.RuleId, true, true))
                                continue;
                            // Clearing existsRule sends the template into the add path below
                            // within the same iteration.
                            existsRule = null;
                        }
                    }

                    //Rule doesn't exists
                    if (existsRule == null)
                    {
                        // A non-predefined business template is never added from here, whether or
                        // not a stored rule existed.
                        if (br.Type == RuleTypeHandleEnum.Business && IsPredefinedRule(br) == false)
                            continue;

                        br.SourceExtId = pmExt.Id;

                        if (!newRules.Contains(brId))
                        {
                            // Web bug #188  Use filter of existed rule for actions that belongs to "App Servers" office
                            bool isSSActionRuleBeingUpg = SharedGuids.SSActionsRules.Contains(br.RuleId) &&
                                                          recRules.ContainsKey(br.RuleId) &&
                                                          recRules[br.RuleId].WebFormDefinition != null &&
                                                          recRules[br.RuleId].WebFormDefinition.UpgradeCode < 71;

                            // Form defaults are not applied to listed SS action rules whose stored
                            // copy has an UpgradeCode below 71. Such rules keep the template's
                            // variable lists and depend on the restore of stored values below.
                            if (!String.IsNullOrWhiteSpace(br.FormId) && !isSSActionRuleBeingUpg)
                            {
                                List<FormDefinition> formDefinitions = new List<FormDefinition>();
                                // Only the whole FormId string is trimmed. With "A, B" the ids are
                                // "A" and " B", and each must equal p.FormId exactly. The HashSet
                                // drops repeated ids.
                                HashSet<string> formIds = new HashSet<string>(br.FormId.Trim().Split(','));
                                foreach (string fId in formIds)
                                {
                                    FormDefinition fd = null;
                                    // Every extension is searched, so a form id defined in more
                                    // than one extension adds each of those definitions, and the
                                    // defaults of all of them are appended below.
                                    foreach (PmExtension e in _dicModules.Values)
                                    {
                                        if (e.FormDefinitions != null)
                                        {
                                            fd = e.FormDefinitions.Find(p => String.CompareOrdinal(p.FormId, fId) == 0);
                                            if (fd != null)
                                                formDefinitions.Add(fd);
                                        }
                                    }
                                }

                                if (formDefinitions.Any())
                                {
                                    // Query defaults are filled only when the template brings no
                                    // query values at all; a template with even one value keeps
                                    // its list unchanged. Each matching form adds every variable
                                    // whose Default is not blank, with no check for repeated ids.
                                    if (br.QueryVarVals == null || br.QueryVarVals.Count == 0)
                                    {
                                        foreach (FormDefinition formDef in formDefinitions)
                                        {
                                            if (formDef.QueryVariables != null && formDef.QueryVariables.Count > 0)
                                            {
                                                if (br.QueryVarVals == null)
                                                    br.QueryVarVals = new List<ExtSetVal>();
                                                foreach (PoShSetting dCustomValue in formDef.QueryVariables)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(dCustomValue.Default))
                                                    {
                                                        br.QueryVarVals.Add(new ExtSetVal
                                                        {
                                                            Id = dCustomValue.Id,
                                                            Val = dCustomValue.Default
                                                        });
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Action values follow the same rule: they are filled from
                                    // non-blank defaults only when the template's list is null or
                                    // empty.
                                    if (br.ActionVarVals == null || br.ActionVarVals.Count == 0)
                                    {
                                        foreach (FormDefinition formDef in formDefinitions)
                                        {
                                            if (formDef.ActionVariables != null && formDef.ActionVariables.Count > 0)
                                            {
                                                if (br.ActionVarVals == null)
                                                    br.ActionVarVals = new List<ExtSetVal>();
                                                foreach (PoShSetting dCustomValue in formDef.ActionVariables)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(dCustomValue.Default))
                                                    {
                                                        br.ActionVarVals.Add(new ExtSetVal
                                                        {
                                                            Id = dCustomValue.Id,
                                                            Val = dCustomValue.Default
                                                        });
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Output values are filled from form defaults in the same way
                                    // as query and action values.
                                    if (br.OutputVarVals == null || br.OutputVarVals.Count == 0)
                                    {
                                        foreach (FormDefinition formDef in formDefinitions)
                                        {
                                            if (formDef.OutputVariables != null && formDef.OutputVariables.Count > 0)
                                            {
                                                if (br.OutputVarVals == null)
                                                    br.OutputVarVals = new List<ExtSetVal>();
                                                foreach (PoShSetting dCustomValue in formDef.OutputVariables)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(dCustomValue.Default))
                                                    {
                                                        br.OutputVarVals.Add(new ExtSetVal
                                                        {
                                                            Id = dCustomValue.Id,
                                                            Val = dCustomValue.Default
                                                        });
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            
                            // Creator info is set on every template that reaches this point,
                            // whether it is new or replaces a stored rule.
                            RulesService.SetCyverexSoftCreatorInfo(br);
                            
                            // A predefined rule being replaced keeps the stored schedule and
                            // enabled state instead of the template's.
                            if (recRules.ContainsKey(br.RuleId) && IsPredefinedRule(br))
                            {
                                br.Schedule = recRules[br.RuleId].Schedule;
                                br.Enabled = recRules[br.RuleId].Enabled;
                            }

                            //Merge Grid Columns
                            if (recRules.ContainsKey(br.RuleId) && !string.IsNullOrWhiteSpace(br.FormId) &&
                                !string.IsNullOrWhiteSpace(recRules[br.RuleId].FormId))
                            {
                                // The merged form list puts template ids first, with spaces
                                // removed and duplicates dropped, then adds stored ids not yet
                                // present that UtilsForms.Contains accepts. Example: template "A,
                                // B" and stored "B,C" give "A,B,C" if C is accepted, and "A,B" if
                                // it is not.
                                List<string> newFormIds = new List<string>();
                                foreach (string f in br.FormId.Replace(" ", "").Split(','))
                                {
                                    if (!string.IsNullOrWhiteSpace(f) && !newFormIds.Contains(f.Trim()))
                                        newFormIds.Add(f.Trim());
                                }

                                foreach (string f in recRules[br.RuleId].FormId.Replace(" ", "").Split(','))
                                {
                                    if (string.IsNullOrWhiteSpace(f)) continue;
                                    string tf = f.Trim();
                                    if (newFormIds.Contains(tf)) continue;
                                    if (!UtilsForms.Contains(tf)) continue;
                                    newFormIds.Add(f);
                                }
                                br.FormId = string.Join(",", newFormIds.ToArray());
                            }

                            // Popup and ControlQuery rules get no restore of actions, help link or
                            // variable values. For every other type, the stored copy's values are
                            // laid over the template's.
                            if (recRules.ContainsKey(br.RuleId) && br.Type != RuleTypeHandleEnum.Popup && br.Type != RuleTypeHandleEnum.ControlQuery)
                            {
                                // ReusableActions first takes the unmodified template list from
                                // pmBr, because UpgradeRelatedWebActions reads br. Its result then
                                // replaces that list. This happens only while the stored
                                // UpgradeCode is below the listed code, and a stored rule without
                                // a WebFormDefinition is left out.
                                if (ListOfRulesToRewriteActionsListOnUpdagre.ContainsKey(br.RuleId) && recRules[br.RuleId].WebFormDefinition != null && recRules[br.RuleId].WebFormDefinition.UpgradeCode < ListOfRulesToRewriteActionsListOnUpdagre[br.RuleId])
                                {
                                    br.ReusableActions = pmBr.ReusableActions;
                                    br.ReusableActions = UpgradeRelatedWebActions(recRules[br.RuleId], br);

                                    // The stored copy, the template and the resulting action list
                                    // are written to the trace log as JSON.
                                    PolicyManagerWindowsService.GetLog().Trace("CreateBRFrom existRule | " + JsonConvert.SerializeObject(recRules[br.RuleId]));
                                    PolicyManagerWindowsService.GetLog().Trace("CreateBRFrom br | " + JsonConvert.SerializeObject(br));
                                    PolicyManagerWindowsService.GetLog().Trace("CreateBRFrom | br.ReusableActions | " + JsonConvert.SerializeObject(br.ReusableActions));
                                }

                                PolicyManagerWindowsService.GetLog()
                                    .Trace(
                                        $"CreateBrFromExtensions>> Restore previous settings on RuleID: {br.RuleId} already exists.");
                                // The stored lists are used as they are. The template's lists and
                                // WebFormDefinition are created when null, so the loops and
                                // assignments below need no null checks.
                                List<ExtSetVal> qCv = recRules[br.RuleId].QueryVarVals;
                                List<ExtSetVal> aCv = recRules[br.RuleId].ActionVarVals;
                                List<ExtSetVal> oCv = recRules[br.RuleId].OutputVarVals;
                                if (br.QueryVarVals == null) br.QueryVarVals = new List<ExtSetVal>();
                                if (br.ActionVarVals == null) br.ActionVarVals = new List<ExtSetVal>();
                                if (br.OutputVarVals == null) br.OutputVarVals = new List<ExtSetVal>();
                                if (br.WebFormDefinition == null) br.WebFormDefinition = new WebFormDefinition();
                                // Only AltHelpLink comes from the stored WebFormDefinition;
                                // UpgradeCode and every other field come from the template.
                                if (recRules[br.RuleId].WebFormDefinition != null)
                                {
                                    br.WebFormDefinition.AltHelpLink = recRules[br.RuleId].WebFormDefinition.AltHelpLink;
                                }

                                // Restore user values Query/Action/Ouput Variables.
                                if (qCv != null && qCv.Count > 0)
                                {
                                    // Only variables the template defines are restored, so a
                                    // stored query value whose id the template lacks is dropped.
                                    // Ids are matched exactly. The checks below run in order, and
                                    // a later one that sets oldVal overrides an earlier one.
                                    foreach (var b in br.QueryVarVals)
                                    {
                                        ExtSetVal r = qCv.Find(z => z.Id == b.Id);
                                        if (r != null)
                                        {
                                            // oldVal starts as the stored value, so the user's
                                            // setting is kept unless a check below picks the
                                            // template value, an empty string or "*".
                                            string oldVal = r.Val;

                                            if (b.Id == Utils.ConstUtils.FormSelectProperties)
                                            {
                                                // Without "*" in the template, the result is the
                                                // stored list plus the template entries it lacks,
                                                // compared without case. A template value that
                                                // contains "*" replaces the stored value instead.
                                                if ((b.Val ?? String.Empty).Contains("*") == false)
                                                {
                                                    // Remove duplicates
                                                    List<string> newValueList = (b.Val ?? String.Empty)
                                                        .Split(',')
                                                        .Select(zz => zz.Trim())
                                                        .Where(x => x.Length > 0)
                                                        .ToList();

                                                    List<string> oldValuesList = (r.Val ?? String.Empty)
                                                        .Split(',')
                                                        .Select(zz => zz.Trim())
                                                        .Where(x => x.Length > 0)
                                                        .ToList();

                                                    // Example: stored "*" and template "Name,Mail".
                                                    // Adding Name gives ["*","Name"], and "*" is removed
                                                    // because the list now has two entries. Mail is then
                                                    // added, so the result is "Name,Mail".
                                                    foreach (string oldValue in newValueList)
                                                    {
                                                        if (!oldValuesList.Contains(oldValue, StringComparer.OrdinalIgnoreCase))
                                                        {
                                                            oldValuesList.Add(oldValue);
                                                        }

                                                        if (oldValuesList.Contains("*") && oldValuesList.Count > 1)
                                                            oldValuesList.Remove("*");
                                                    }

                                                    // Stored entries stay first and template additions
                                                    // follow, joined by commas with no spaces.
                                                    oldVal = string.Join(",", oldValuesList);
                                                }
                                                else
                                                    oldVal = b.Val;
                                            }

                                            // Bug #7331 [Policy Manager: v7.0.950] "Manage AD computer" action doesn't exist in 7.0.1000
                                            // The Manage computer action stops to work correctly after upgrade due to difference in preset values between v7.0.950 and v7.0.1000 versions.
                                            if (b.Id == Utils.ConstUtils.FormCMDFilter)
                                            {
                                                // Because && binds tighter than ||, the check for a
                                                // configuration database version below 431 applies
                                                // only to the two ids in the inner parentheses. For
                                                // the first five ids, the template filter always
                                                // replaces the stored one.
                                                if (br.RuleId.CompareTo(Guid.Parse("8ad4e508-8adc-4ef2-8c0d-754fa2cad602")) == 0 || // GLOBALCATALOG Servers (WebQuery)
                                                    br.RuleId.CompareTo(Guid.Parse("5f25aada-8db1-4ca4-a60a-b80ef2409dd4")) == 0 || // GLOBALCATALOG Servers (WebQuery)
                                                    br.RuleId.CompareTo(Guid.Parse("713df5f4-0948-40ec-b52b-515fb8decc42")) == 0 || // Manage Hybrid Computers (WebQuery)
                                                    br.RuleId.CompareTo(Guid.Parse("d7107290-0bbc-4700-ab7e-c2af05769422")) == 0 || // Manage Hybrid Computers (WebQuery)
                                                    br.RuleId.CompareTo(Guid.Parse("00000000-0000-0000-0000-000000000004")) == 0 || // Manage AD computer
                                                    (br.RuleId.CompareTo(Guid.Parse("c0bb82a2-c44e-4a71-b4f6-b564f8a45c02")) == 0 || // Manage OU
                                                     br.RuleId.CompareTo(Guid.Parse("da7cea67-c0ed-4c0f-9746-b53eaca10e14")) == 0) && // Manage OU legacy
                                                    DbManager.GetVersion(DbType.ConfigurationDb) < 431)
                                                {
                                                    oldVal = b.Val;
                                                }
                                                
                                            }

                                            if (b.Id == Utils.ConstUtils.FormCMDFilter)
                                            {
                                                // For the three organizational unit picker rules,
                                                // the template filter is used while the
                                                // configuration database version is below 710.
                                                if (br.RuleId.CompareTo(SharedGuids.OrganizationalUnitsWebPickerRuleId) == 0 ||
                                                    br.RuleId.CompareTo(SharedGuids.OrganizationalUnitsMoveWebPickerRuleId) == 0 || 
                                                    br.RuleId.CompareTo(SharedGuids.OrganizationalUnitsTrustedWebPickerRuleId) == 0)
                                                {
                                                    if (DbManager.GetVersion(DbType.ConfigurationDb) < 710)
                                                    {
                                                        oldVal = b.Val;
                                                    }
                                                }
                                            }

                                            if (b.Id == Utils.ConstUtils.FormSort)
                                            {
                                                if (br.RuleId.CompareTo(SharedGuids.Office365UsersWebPickerRuleId) == 0 || br.RuleId.CompareTo(SharedGuids.Office365GroupsWebPickerRuleId) == 0)
                                                {
                                                    // A stored rule with no WebFormDefinition keeps its value,
                                                    // like the checks around it.
                                                    if (recRules[br.RuleId].WebFormDefinition != null && recRules[br.RuleId].WebFormDefinition.UpgradeCode < 40)
                                                    {
                                                        oldVal = b.Val;
                                                    }
                                                }
                                            }

                                            // By request: CreateComplx7-34-2. Reset to empty FormSelectProperties settings
                                            if (b.Id == Utils.ConstUtils.FormSelectProperties)
                                            {
                                                // A listed rule whose stored UpgradeCode is below 72
                                                // gets an empty value, which overrides the merged
                                                // list built above. A stored rule without a
                                                // WebFormDefinition keeps the merged list.
                                                if (_clearFormSelectPropertiesForADWebQueries.Contains(br.RuleId.ToString()))
                                                {
                                                    if (recRules[br.RuleId].WebFormDefinition != null)
                                                    {
                                                        if (recRules[br.RuleId].WebFormDefinition.UpgradeCode < 72)
                                                        {
                                                            oldVal = string.Empty;
                                                        }
                                                    }
                                                }

                                            }

                                            // b.FormPropertiesToDisplay
                                            if (b.Id == Utils.ConstUtils.FormPropertiesToDisplay)
                                            {
                                                // The dictionary maps a rule id string to an
                                                // UpgradeCode; a stored code below it makes the
                                                // template value win. Example: mapped 50 and stored
                                                // 45 takes the template value, while stored 50 keeps
                                                // the user's value.
                                                if (_dicReplaceFormPropertiesToDisplayList.ContainsKey(br.RuleId.ToString()))
                                                {
                                                    if (recRules[br.RuleId].WebFormDefinition != null)
                                                    {
                                                        if (recRules[br.RuleId].WebFormDefinition.UpgradeCode <
                                                            _dicReplaceFormPropertiesToDisplayList[br.RuleId.ToString()])
                                                        {
                                                            oldVal = b.Val;
                                                        }
                                                    }

                                                }

                                            }

                                            // CreateComplx10-206QueryFilter
                                            if (b.Id == Utils.ConstUtils.FormCMDFilter)
                                            {
                                                // For these two ids, a stored UpgradeCode below 43
                                                // sets the filter to "*". This check runs after the
                                                // version checks above, so it overrides any template
                                                // value they chose.
                                                if (br.RuleId.ToString() == "c0bb82a2-c44e-4a71-b4f6-b564f8a45c02" || br.RuleId.ToString() == "da7cea67-c0ed-4c0f-9746-b53eaca10e14")
                                                {
                                                    if (recRules[br.RuleId].WebFormDefinition != null)
                                                    {
                                                        if (recRules[br.RuleId].WebFormDefinition.UpgradeCode < 43)
                                                        {
                                                            oldVal = "*";
                                                        }
                                                    }
                                                }
                                            }

                                            if (b.Id == Utils.ConstUtils.FormFilter)
                                            {
                                                // This rule always takes the template filter and
                                                // discards the stored one.
                                                if (br.RuleId.CompareTo(Guid.Parse("e5b2fbe9-d01a-4c29-97fe-466e01fddee8")) == 0)
                                                {
                                                    oldVal = b.Val;
                                                }
                                            }

                                            // Server, credential and scope values are never
                                            // restored on web actions; the template values stay.
                                            if (b.Id == Utils.ConstUtils.FormServer || b.Id == Utils.ConstUtils.FormCredential || b.Id == Utils.ConstUtils.FormScope)
                                            {
                                                if (br.Type == RuleTypeHandleEnum.WebAction)
                                                {
                                                    oldVal = b.Val;
                                                }
                                            }

                                            // The trace logs the template value as OldVal and the
                                            // chosen value as NewVal, just before the assignment.
                                            PolicyManagerWindowsService.GetLog()
                                                .Trace(
                                                    $"CreateBrFromExtensions [Q]>> Restore Id:{b.Id} from OldVal:{b.Val} to NewVal:{oldVal}.");
                                            b.Val = oldVal;
                                        }
                                    }
                                }

                                if (aCv != null && aCv.Count > 0)
                                {
                                    // Stored action values replace template values by exact id,
                                    // except select properties, which keep the template value.
                                    // Stored ids that are absent from the template are dropped.
                                    foreach (var b in br.ActionVarVals)
                                    {
                                        if (b.Id == Utils.ConstUtils.FormSelectProperties) continue;

                                        ExtSetVal r = aCv.Find(z => z.Id == b.Id);
                                        if (r != null)
                                        {
                                            string oldVal = r.Val;

                                            PolicyManagerWindowsService.GetLog()
                                                .Trace(
                                                    $"CreateBrFromExtensions [A]>> Restore Id:{b.Id} from OldVal:{b.Val} to NewVal:{oldVal}.");
                                            b.Val = oldVal;

                                        }
                                    }
                                }

                                if (oCv != null && oCv.Count > 0)
                                {
                                    // Unlike query and action values, stored output values whose
                                    // id is missing from the template, compared without case, are
                                    // appended and so survive the upgrade. The appended entries
                                    // are the objects from the stored copy in recRules.
                                    foreach (var dCustomValue in oCv)
                                    {
                                        if (br.OutputVarVals.Find(k =>
                                                string.Compare(k.Id, dCustomValue.Id,
                                                    StringComparison.OrdinalIgnoreCase) == 0) == null)
                                        {
                                            br.OutputVarVals.Add(dCustomValue);
                                        }
                                    }

                                    // The restore then matches ids exactly, so an appended entry
                                    // is set to its own value, and select properties keep the
                                    // template value.
                                    foreach (var b in br.OutputVarVals)
                                    {
                                        if (b.Id == Utils.ConstUtils.FormSelectProperties) continue;

                                        ExtSetVal r = oCv.Find(z => z.Id == b.Id);
                                        if (r != null)
                                        {
                                            // For the one listed rule, a stored mail body
                                            // containing "cached" is replaced by the template's
                                            // mail body.
                                            string oldVal = r.Val;

                                            // BUG #79 - Certificate request messagBody is overwritten by OtherB rule 
                                            if (b.Id == "FormMailbody" &&
                                                br.RuleId == new Guid("3bb1da53-bba6-4ad5-8b62-3cfc2e2cbac1") && 
                                                br.WebFormDefinition != null && oldVal != null && oldVal.Contains("cached"))
                                            {
                                                oldVal = b.Val;
                                            }

                                            PolicyManagerWindowsService.GetLog()
                                                .Trace(
                                                    $"CreateBrFromExtensions [O]>> Restore Id:{b.Id} from OldVal:{b.Val} to NewVal:{oldVal}.");
                                            b.Val = oldVal;

                                        }
                                    }
                                }
                            }

                            // The id goes into newRules only when AddRule succeeds, so after a
                            // failed add a later template with the same RuleId in this run is
                            // still tried.
                            if (AddRule(br))
                                newRules.Add(brId);
                        }
                    }
                }
            }

            // A single informational event, id 6229, is written when any stored rule was copied
            // for replacement. It lists the stored names separated by semicolons. No event is
            // written when nothing was copied.
            if (recRules.Count > 0)
            {
                List<string> rview = new List<string>();
                foreach (KeyValuePair<Guid, PSQueryPolicyRule> item in recRules)
                {
                    rview.Add(item.Value.Name);
                }

                StringBuilder strb = new StringBuilder();
                strb.AppendLine("Business rules were upgraded.");
                strb.AppendLine($"{"Business rules:"} {string.Join(";", rview)}");
                PolicyManagerWindowsService.WriteEventLog(strb.ToString(), 6229, EventLogEntryType.Information);
            }

        }

    }

}
