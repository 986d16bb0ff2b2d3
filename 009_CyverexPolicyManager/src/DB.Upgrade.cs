/*
 * Upgrade steps for stored policy rules, restricted groups and self-service names, each meant to
 * be invoked on its own. Each step loads the stored objects with GetRulesObj, GetGroupsObj or the
 * admin unit, role and attribute policy getters, and picks the affected ones by rule id, template
 * id or mode. It changes their variable lists, form ids or names in memory and then saves each
 * object through UpdateRule with its ToXml(false) text, so every change must be made before that
 * call. JoinGroups, ApproveReject and LegacyMFA save a rule only when something changed, while
 * most other steps save every rule they select.
 */
using System;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Misc.HybridReports;
using Cyverex.PolicyManager.Common.Misc.RestrictedGroupReports;

namespace Cyverex.PolicyManager
{
    partial class DbManager
    {
        /// <summary>
        /// Appends a CyverexGroupType entry to the two form property settings of every query rule
        /// whose RuleId or SourceTemplateRuleId is the join-groups object picker. For example,
        /// "Name~Name" becomes "Name~Name,CyverexGroupType~Group Type". The setting objects are
        /// edited in place inside rule.QueryVarVals, so the change reaches storage only through the
        /// UpdateRule call at the end of the loop. OfType drops selected rules that are not
        /// PSQueryPolicyRule. Running it again adds nothing, because the check finds the type
        /// already present.
        /// </summary>
        public void DoUpgradeJoinGroups800()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeJoinGroups800>>");
            foreach (PSQueryPolicyRule rule in GetRulesObj().Where(x => x.RuleId == SharedGuids.JoinGroupsObjectPicker || x.SourceTemplateRuleId == SharedGuids.JoinGroupsObjectPicker).OfType<PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);
                bool needUpdate = false;
                // The Id match ignores case, and a missing setting gives null, which the ?. in the
                // next check turns into a skip.
                ExtSetVal formPropertiesToDisplay = rule.QueryVarVals.FirstOrDefault(a => String.Equals(a.Id, "FormPropertiesToDisplay", StringComparison.OrdinalIgnoreCase));
                // The text is only extended when the setting already has a value and contains no
                // CyverexGroupType yet, which keeps reruns from adding a second copy. An empty
                // list is left empty rather than starting with a comma.
                if (!String.IsNullOrWhiteSpace(formPropertiesToDisplay?.Val) && formPropertiesToDisplay.Val.IndexOf("CyverexGroupType", 0, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    formPropertiesToDisplay.Val += ",CyverexGroupType~Group Type";
                    needUpdate = true;
                }
                ExtSetVal formSelectProperties = rule.QueryVarVals.FirstOrDefault(a => String.Equals(a.Id, "FormSelectProperties", StringComparison.OrdinalIgnoreCase));
                // Same check as above, done independently, so a rule where only one of the two
                // settings lacks the entry gets only that one extended.
                if (!String.IsNullOrWhiteSpace(formSelectProperties?.Val) && formSelectProperties.Val.IndexOf("CyverexGroupType", 0, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    formSelectProperties.Val += ",CyverexGroupType~Group Type";
                    needUpdate = true;
                }
                // Nothing is written for rules that needed no change, so a rerun of this step
                // makes no writes.
                if (needUpdate)
                {
                    UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeJoinGroups800<<");
        }

        /// <summary>
        /// Adds StartDate and EndDate entries to the FormADMemberPropertiesToDisplay action setting
        /// of rules built on the approve-or-reject web action. Unlike QueryVarVals in the
        /// join-groups step, ActionVarVals is read with ?., so a rule with no action list is
        /// skipped instead of failing.
        /// </summary>
        public void DoUpgradeApproveReject800()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeApproveReject800>>");
            foreach (PSQueryPolicyRule rule in GetRulesObj().Where(x => x.RuleId == SharedGuids.WebActionApproveOrRejectRuleId ||x.SourceTemplateRuleId == SharedGuids.WebActionApproveOrRejectRuleId).OfType<PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);
                bool needUpdate = false;
                ExtSetVal formADMemberPropertiesToDisplay = rule.ActionVarVals?.FirstOrDefault(a => String.Equals(a.Id, "FormADMemberPropertiesToDisplay", StringComparison.OrdinalIgnoreCase));
                // Each date is checked on its own, so "Name~Name" becomes
                // "Name~Name,StartDate~Start time,EndDate~End time". A value that already holds
                // StartDate gets only ",EndDate~End time". The match is a case-insensitive
                // substring search, so any entry containing "StartDate" counts as present.
                if (!String.IsNullOrWhiteSpace(formADMemberPropertiesToDisplay?.Val) && formADMemberPropertiesToDisplay.Val.IndexOf("StartDate", 0, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    formADMemberPropertiesToDisplay.Val += ",StartDate~Start time";
                    needUpdate = true;
                }
                if (!String.IsNullOrWhiteSpace(formADMemberPropertiesToDisplay?.Val) && formADMemberPropertiesToDisplay.Val.IndexOf("EndDate", 0, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    formADMemberPropertiesToDisplay.Val += ",EndDate~End time";
                    needUpdate = true;
                }
                if (needUpdate)
                {
                    UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeApproveReject800<<");
        }
        
        /// <summary>
        /// Moves every group in restriction mode to the newer notification model and saves each one
        /// on every run, with no change check.
        /// </summary>
        public void DoUpgradeRestrictedGroups800()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRestrictedGroups800>>");
            foreach (PSGroupPolicyRule policyRule in GetGroupsObj().OfType<PSGroupPolicyRule>().Where(x=>x.RestrictionRuleMode))
            {
                PolicyManagerWindowsService.GetLog().Trace("Group to upgrade: {0}", policyRule.RuleId);
                // A group without restriction settings gets settings whose non-eligible member
                // action is Block. Existing settings are kept unchanged.
                if (policyRule.RestrictionSettings == null)
                {
                    policyRule.RestrictionSettings = new Common.Interfaces.RestrictionSettings()
                    {
                        NonEligibleMemberAction = Common.Interfaces.NonEligibleMemberAction.Block
                    };
                }
                // A legacy NotificationAlert switches the group to the upgrade defaults and
                // carries its recipients into the FormMailTo and FormMailCC output variables. The
                // alert is then cleared, so a later run takes the default branch for this group.
                if (policyRule.NotificationAlert != null)
                {
                    policyRule.OutputVarVals = RestrictedGroupDefaultSettings.GetUpgradeOutputVariables();
                    policyRule.PostCommands = RestrictedGroupDefaultSettings.GetUpgradePostCommands();
                    policyRule.FormId = RestrictedGroupDefaultSettings.GetUpgradeFormId();
                    // CC is filled only when the Additional flag is set. Otherwise it stays empty
                    // even if Additional text is stored.
                    string cc = "";
                    if (policyRule.NotificationAlert.Flags.HasFlag(NotificationAlertSettingsFlags.Additional))
                    {
                        cc = policyRule.NotificationAlert.Additional;
                    }
                    string to = "";
                    if (policyRule.NotificationAlert.Flags.HasFlag(NotificationAlertSettingsFlags.PolicyEmail))
                    {
                        to = "$SMTP_Notify";
                    }
                    // Traced recipients: PolicyEmail alone gives "$SMTP_Notify", GroupManagedBy
                    // alone gives "$DynamicGroupOwnersMail", both give the quoted
                    // "\"$SMTP_Notify;$DynamicGroupOwnersMail\"", and neither gives an empty
                    // string.
                    if (policyRule.NotificationAlert.Flags.HasFlag(NotificationAlertSettingsFlags.GroupManagedBy))
                    {
                        if (String.IsNullOrWhiteSpace(to))
                        {
                            to = "$DynamicGroupOwnersMail";
                        }
                        else
                        {
                            to = $"\"{to};$DynamicGroupOwnersMail\"";
                        }
                    }
                    // The lookup runs on the list just assigned from GetUpgradeOutputVariables and
                    // compares Id with case. When that list has no FormMailCC or FormMailTo entry,
                    // the matching recipient value is dropped.
                    var variableExtSetValCC = policyRule.OutputVarVals.FirstOrDefault(a => a.Id == "FormMailCC");
                    if (variableExtSetValCC != null)
                    {
                        variableExtSetValCC.Val = cc;
                    }
                    var variableExtSetValTo = policyRule.OutputVarVals.FirstOrDefault(a => a.Id == "FormMailTo");
                    if (variableExtSetValTo != null)
                    {
                        variableExtSetValTo.Val = to;
                    }
                    policyRule.NotificationAlert = null;
                }
                else
                {
                    policyRule.OutputVarVals = RestrictedGroupDefaultSettings.GetDefaultOutputVariables();
                    policyRule.PostCommands = RestrictedGroupDefaultSettings.GetDefaultPostCommands();
                    policyRule.FormId = RestrictedGroupDefaultSettings.GetDefaultFormId();
                }
                // Notification settings are reset to the defaults in both branches.
                policyRule.NotificationSettings = RestrictedGroupDefaultSettings.GetDefaultNotificationSettings();
                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRestrictedGroups800<<");
        }

        /// <summary>
        /// Resets the selected properties and adds FormLastO365SignIn for query rules created from
        /// the hybrid inactive users template, matched by SourceTemplateRuleId only.
        /// </summary>
        public void DoUpgradeADUsersHybridInactive()
        {
            // Comma-separated name~text entries that replace the whole FormSelectProperties value,
            // so any earlier edits to that list are lost.
            const string propertiesToDisplay = "DisplayName~Display Name,UserPrincipalName~User Principal Name,AccountAgeAD~AD Account Age,LastLogonDays~Days Since Last Logon,LastSADays~Days Since Last Service Access,LastLogonDate~Last AD Logon,LastSA~Last Service Access,LastLADays~License Assignment Age,SyncStatus~Sync Status";
            const string formLastO365SignIn = "0";
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeADUsersHybridInactive>>");
            foreach (PSQueryPolicyRule policyRule in GetRulesObj().Where(x => x.SourceTemplateRuleId == SharedGuids.ADUsersHybridInactiveRuleId).OfType<PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);
                // List.Find compares Id exactly, with case. A rule without this setting keeps no
                // entry for it, because none is added here.
                var extSetVal = policyRule.QueryVarVals.Find(x => x.Id == "FormSelectProperties");
                if (extSetVal != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' found with value '{1}'", "FormSelectProperties", extSetVal.Val);
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for updating", "FormSelectProperties", propertiesToDisplay);
                    extSetVal.Val = propertiesToDisplay;
                    PolicyManagerWindowsService.GetLog().Trace("Setting is updated with value '{0}'", propertiesToDisplay);
                }
                // The sign-in setting is added with "0" only when missing, so an existing value is
                // kept.
                if (!policyRule.QueryVarVals.Exists(x => x.Id == "FormLastO365SignIn"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormLastO365SignIn", formLastO365SignIn);
                    policyRule.QueryVarVals.Add(new ExtSetVal() { Id = "FormLastO365SignIn", Val = formLastO365SignIn });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                // Saved every time, even when neither setting changed.
                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeADUsersHybridInactive<<");
        }

        /// <summary>
        /// Same steps as DoUpgradeADUsersHybridInactive, with a shorter property list and the
        /// Office 365 users and guests template.
        /// </summary>
        public void DoUpgradeOffice365UsersandGuestsInactive()
        {
            const string propertiesToDisplay = "DisplayName~Display Name,UserPrincipalName~User Principal Name,SyncStatus~Sync Status,LastSADays~Days Since Last Service Access,LastSA~Last Service Access,LastLADays~License Assignment Age";
            const string formLastO365SignIn = "0";
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365UsersandGuestsInactive>>");
            foreach (PSQueryPolicyRule policyRule in GetRulesObj().Where(x => x.SourceTemplateRuleId == SharedGuids.Office365UsersandGuestsInactiveRuleId).OfType<PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);
                var extSetVal = policyRule.QueryVarVals.Find(x => x.Id == "FormSelectProperties");
                if (extSetVal != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' found with value '{1}'", "FormSelectProperties", extSetVal.Val);
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for updating", "FormSelectProperties", propertiesToDisplay);
                    extSetVal.Val = propertiesToDisplay;
                    PolicyManagerWindowsService.GetLog().Trace("Setting is updated with value '{0}'", propertiesToDisplay);
                }
                if (!policyRule.QueryVarVals.Exists(x => x.Id == "FormLastO365SignIn"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormLastO365SignIn", formLastO365SignIn);
                    policyRule.QueryVarVals.Add(new ExtSetVal() { Id = "FormLastO365SignIn", Val = formLastO365SignIn });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365UsersandGuestsInactive<<");
        }

        public void DoUpgradePropertiesToDisplayLicenses()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradePropertiesToDisplayLicenses>>");
            // Matches only the rule whose own RuleId is the predefined enforce-license rule.
            // Copies that refer to it only by SourceTemplateRuleId are not selected.
            foreach (PSQueryPolicyRule policyRule in GetRulesObj().Where(x => x.RuleId == SharedGuids.PredefinedNewUserEnforceLicense).OfType<PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);
                var extSetVal = policyRule.QueryVarVals.Find(x => x.Id == "FormSelectProperties");
                if (extSetVal != null)
                {
                    string value = extSetVal.Val;
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' found with value '{1}'", "FormSelectProperties", value);
                    // Only whole entries exactly equal to "Licenses" are replaced, with case and
                    // spaces counting. For example, "DisplayName,Licenses,City" becomes
                    // "DisplayName,LicensesNames~Licenses,City", while " Licenses" or "licenses"
                    // stay. An empty value splits to one empty entry and joins back to "".
                    string[] propertyList = value.Split(',');
                    for (int i = 0; i < propertyList.Length; i++)
                    {
                        if (propertyList[i] == "Licenses")
                        {
                            propertyList[i] = "LicensesNames~Licenses";
                        }
                    }
                    string result = String.Join(",", propertyList);
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for updating", "FormSelectProperties", result);
                    extSetVal.Val = result;
                    PolicyManagerWindowsService.GetLog().Trace("Setting is updated with value '{0}'", result);
                }
                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradePropertiesToDisplayLicenses<<");
        }

        /// <summary>
        /// Runs three passes over one snapshot of the rules: enforce-license rules, new Office 365
        /// user rules, and license assignment rules. Each selected rule drops its
        /// FormPrecedenceList and SelectedLicenseMethod action variables and is saved. The first
        /// two passes also replace the form id list.
        /// </summary>
        public void DoUpgradeDoLicenseGraphRule()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeDoLicenseGraphRule>>");
            // One try covers all three passes. An exception ends every remaining rule and pass and
            // is only traced, and the method returns normally. Rules already saved by UpdateRule
            // stay changed.
            try
            {
                var items = GetRulesObj();
                var enforceRule = items.FindAll(x => x.RuleId == SharedGuids.PredefinedNewUserEnforceLicenseTemplate || x.SourceTemplateRuleId == SharedGuids.PredefinedNewUserEnforceLicenseTemplate);
                if (enforceRule != null)
                {
                    // The foreach variable is typed PSQueryPolicyRule, so each element is cast. A
                    // selected rule of another type throws InvalidCastException, which lands in
                    // the catch below.
                    foreach (PSQueryPolicyRule policyRule in enforceRule)
                    {
                        policyRule.FormId = "PM.Ext.O365.Users.Lite,Office365Ext.SpecifyLicenseOptionsGraph";
                        // RemoveAll is a no-op when neither variable exists, so rerunning this
                        // pass only rewrites the rule.
                        policyRule.ActionVarVals.RemoveAll(z => z.Id == "FormPrecedenceList" || z.Id == "SelectedLicenseMethod");

                        var extSetVal = policyRule.QueryVarVals.Find(z => z.Id == "FormSelectProperties");
                        if (extSetVal != null)
                        {
                            // The whole selected property list is replaced, not merged with the
                            // old value.
                            extSetVal.Val = "DisplayName,UserPrincipalName,JobTitle,City,Country,Department,LicensesNames~Licenses";
                        }
                        UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
                    }
                }

                var newUserCreateRules = items.FindAll(x => x.RuleId == SharedGuids.NewUserO365Rule || x.SourceTemplateRuleId == SharedGuids.NewUserO365Rule);
                if (newUserCreateRules != null)
                {
                    foreach (PSQueryPolicyRule policyRule in newUserCreateRules)
                    {
                        // The form id is a comma-separated list, and the whole list is set at
                        // once.
                        policyRule.FormId = "PM.Ext.O365.WebNewUser,Office365Ext.SpecifyLicenseOptionsUncheckMSGraph,PM.Ext.AD.WebResetPassword,PM.Office365Ext.WebNewUserVirtualAttributes,PM.Ext.O365.WebUserAuthPolicy,PM.Ext.Utils.TicketAndComment,PM.Ext.Utils.AdditionalModelParams";
                        policyRule.ActionVarVals.RemoveAll(z => z.Id == "FormPrecedenceList" || z.Id == "SelectedLicenseMethod");
                        UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
                    }
                }

                // Selects both the O365 license rule and the AD license rule, along with rules
                // whose template is either one.
                var assign = items.FindAll(x => x.RuleId == SharedGuids.O365LicenseRule || x.SourceTemplateRuleId == SharedGuids.O365LicenseRule || x.RuleId == SharedGuids.O365LicenseADRule
                    || x.SourceTemplateRuleId == SharedGuids.O365LicenseADRule);
                if (assign != null)
                {
                    foreach (PSQueryPolicyRule policyRule in assign)
                    {
                        policyRule.ActionVarVals.RemoveAll(z => z.Id == "FormPrecedenceList" || z.Id == "SelectedLicenseMethod");
                        UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is traced under the same closing marker text that the normal exit
                // writes below.
                PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpgradeDoLicenseGraphRule<<");
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeDoLicenseGraphRule<<");
        }


        /// <summary>
        /// Applies each entry of _ssRenameMap, keyed by admin unit id with the new name as value.
        /// It renames that admin unit, sets the first label of every rule in it, and rewrites admin
        /// unit names inside the self-service role and the attribute policy data. Rules and admin
        /// units are saved inside the loop. The role and attribute policy are changed only in
        /// memory across all entries and saved once after the loop.
        /// </summary>
        public void DoSSRename()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoSSRename>>");

            // All data is loaded once before the loop, so later map entries see the in-memory
            // results of earlier ones.
            var rules = GetRulesObj();
            // Only the first role whose RoleType is SelfService is updated.
            var roleInfo = GetRoles().Find(r => r.RoleType == RoleTypeEnum.SelfService);
            var attributeSecurityPolicyData = GetAttributePolicyInfo();
            var aus = GetAdminUnitsObj();
            foreach (var renameIt in _ssRenameMap)
            {
                var au = aus.Find(z => z.AdminUnitId == renameIt.Key);

                if (au != null)
                {
                    au.Name = renameIt.Value;
                    //update AU names
                    UpdateAdminUnit(au);
                }

                //update rule labels
                var rulesList = rules.Where(r => r.AdminUnitId == renameIt.Key);
                // rulesList is a deferred query, so Count() runs it once here and the foreach runs
                // it again.
                if (rulesList != null && rulesList.Count() > 0)
                {
                    foreach (var rule in rulesList)
                    {
                        // Each rule in the unit needs at least one label, since the first label is
                        // overwritten with the new name.
                        rule.Labels[0] = renameIt.Value;
                        Guid id = rule.RuleId;
                        UpdateRule(id.ToString(), rule.ToXml(false));
                    }
                }

                //update roles
                if (roleInfo != null)
                {
                    if (roleInfo.RoleDefinition != null)
                    {
                        foreach (var role in roleInfo.RoleDefinition)
                        {
                            // The role scope and each definition list are checked for null and
                            // emptiness before looping, and a missing part simply skips that
                            // level.
                            if (role.Scope != null && role.Scope.AttributeSecurityDefinition != null && role.Scope.AttributeSecurityDefinition.Count > 0)
                            {
                                foreach (var item in role.Scope.AttributeSecurityDefinition)
                                {
                                    if (item.AdminUnit != null && item.AdminUnit.Count > 0)
                                    {
                                        for (int i = 0; i < item.AdminUnit.Count; i++)
                                        {
                                            // "Self-Service" entries become
                                            // "Self-Service-Internal" before the mapped rename
                                            // runs. After the first map entry, this loop finds
                                            // matches only in names still spelled "Self-Service".
                                            // String.Compare here is case-sensitive and
                                            // culture-aware.
                                            if (String.Compare(item.AdminUnit[i], "Self-Service") == 0)
                                            {
                                                item.AdminUnit[i] = "Self-Service-Internal";
                                            }
                                        }

                                        for (int i = 0; i < item.AdminUnit.Count; i++)
                                        {
                                            // _ssRenameStrMap is indexed by the new name to get
                                            // the name being replaced, and every match in this
                                            // definition is replaced.
                                            if (String.Compare(item.AdminUnit[i], _ssRenameStrMap[renameIt.Value]) == 0)
                                            {
                                                item.AdminUnit[i] = renameIt.Value;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                //update AttributePolicyData
                if (attributeSecurityPolicyData != null && attributeSecurityPolicyData.AttributePolies != null && attributeSecurityPolicyData.AttributePolies.Count > 0)
                {
                    // Same two-step rename as for the role definitions above, applied to each
                    // attribute policy definition's admin unit list.
                    foreach (var item in attributeSecurityPolicyData.AttributePolies)
                    {
                        if (item.AttributePolicyDefinition != null && item.AttributePolicyDefinition.Count > 0)
                        {
                            foreach (var innerItem in item.AttributePolicyDefinition)
                            {
                                if (innerItem.AdminUnit != null && innerItem.AdminUnit.Count > 0)
                                {
                                    for (int i = 0; i < innerItem.AdminUnit.Count; i++)
                                    {
                                        if (String.Compare(innerItem.AdminUnit[i], "Self-Service") == 0)
                                        {
                                            innerItem.AdminUnit[i] = "Self-Service-Internal";
                                        }
                                    }

                                    for (int i = 0; i < innerItem.AdminUnit.Count; i++)
                                    {
                                        if (String.Compare(innerItem.AdminUnit[i], _ssRenameStrMap[renameIt.Value]) == 0)
                                        {
                                            innerItem.AdminUnit[i] = renameIt.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            //update roles
            UpdateRole(roleInfo);
            //update AttributePolicyData
            SaveAttributePolicyInfo(attributeSecurityPolicyData);
            PolicyManagerWindowsService.GetLog().Trace("DoSSRename<<");
        }

        /// <summary>
        /// Removes the FormDetectMFAViaPolicy variable from query rules listed in
        /// MfaRulesToRemoveVariables and saves only the rules that changed.
        /// </summary>
        public void DoUpgradeLegacyMFA()
        {

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeLegacyMFA>>");
            // Array.BinarySearch needs MfaRulesToRemoveVariables sorted in Guid order. A rule is
            // taken when its own id is in the array and its template id is either Guid.Empty or
            // also in the array.
            foreach (PSQueryPolicyRule policyRule in GetRulesObj().Where(x => Array.BinarySearch(MfaRulesToRemoveVariables, x.RuleId) >= 0 && (
                x.SourceTemplateRuleId == Guid.Empty || !(Array.BinarySearch(MfaRulesToRemoveVariables, x.SourceTemplateRuleId) < 0)))
                .OfType<PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);
                // Because of ||, the action list is searched only when nothing was removed from
                // the query list. The rule is saved when either call reports true.
                if (RemoveVariable(policyRule.QueryVarVals, "FormDetectMFAViaPolicy") || RemoveVariable(policyRule.ActionVarVals, "FormDetectMFAViaPolicy"))
                {
                    UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeLegacyMFA<<");
        }
    }

}
