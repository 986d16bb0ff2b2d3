/*
 * These are one-off upgrade steps on DbManager that patch stored policy data in place. Each step
 * loads objects through GetRulesObj, GetAttributePolicyInfo or GetRoles, picks the ones it targets
 * by rule id or source-template id, and edits their setting lists or action-id lists. It then
 * writes them back through UpdateRule with the rule's ToXml, SaveAttributePolicyInfo or
 * UpdateRole. The steps share no fields and call none of each other; each traces its entry and
 * exit with matching ">>" and "<<" markers. Most steps add a setting only when it is missing, so a
 * rerun does not create a duplicate entry.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Rewrites four form settings of the certify rule. Rules are matched by RuleId only, not
        /// by SourceTemplateRuleId.
        /// </summary>
        public void DoUpgradeCertify()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeCertify>>");

            // Where runs before OfType, so a rule with the certify id that is not a
            // PSQueryPolicyRule is skipped rather than cast.
            foreach (var policyRule in GetRulesObj().Where(x => (x.RuleId == SharedGuids.CertifyRuleId)).OfType<Cyverex.PolicyManager.Common.PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);

                // This loop never checks the entry's Id itself. Every ActionVarVals entry is
                // passed to TryUpgradeExtSetVal once for each of the four id, old value and new
                // value triples.
                foreach (ExtSetVal rUA in policyRule.ActionVarVals)
                {
                    string id = "FormOfficePropertiesToDisplay";
                    string oldVal = "DisplayName~Display Name,Email,Description";
                    // The new value is a comma-separated list of attribute~label pairs. The old
                    // value writes only its first item in that form.
                    string newVal = "displayName~Display Name,mail~Email,description~Description,csvaLastFileAccessTimestamp~Last File Access,csvaLastPost~Last Post";

                    TryUpgradeExtSetVal(rUA, id, oldVal, newVal);

                    id = "FormFirstPageInstruction";
                    oldVal = "Use this form to complete the group certification process.";
                    newVal = "Use this form to complete the certification process.";

                    TryUpgradeExtSetVal(rUA, id, oldVal, newVal);

                    id = "FormSecondPageInstruction";
                    oldVal = "Please review and certify the members of this group.";
                    newVal = "Please review the list of members.";

                    TryUpgradeExtSetVal(rUA, id, oldVal, newVal);
                    
                    id = "FormSingoff";
                    oldVal = "I attest to the above statement";
                    newVal = "I agree to the above statement";

                    TryUpgradeExtSetVal(rUA, id, oldVal, newVal);
                }

                // The whole rule is serialized and saved after the loop, whether or not any entry
                // changed.
                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());

                // Only the first matching rule is upgraded; any further rule with the same id is
                // left as it is.
                break;
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeCertify<<");
        }

        /// <summary>
        /// Replaces every reference to a retired rule id with SharedGuids.NewDistributionListRuleId
        /// in three places: attribute policy definitions, the MyOffice365DLs rule's reusable
        /// actions, and the attribute security definitions of role scopes.
        /// </summary>
        public void DoUpgradeNewDistributionGroup()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeNewDistributionGroup>>");

            Guid deprecatedRuleId = new Guid("e70487ff-e60a-4317-963d-bad54f7883f3");

            // Records whether any attribute policy definition was edited, so the holder is saved
            // at most once. The same flag is reused and reset for each role further down.
            bool changed = false;

            AttributePolicyHolder apHolder = GetAttributePolicyInfo();

            foreach (var attriblePolicy in apHolder.AttributePolies)
            {
                PolicyManagerWindowsService.GetLog().Trace("Upgrade attribute policy configuration");

                if (attriblePolicy.AttributePolicyDefinition != null)
                {
                    foreach (var apDefn in attriblePolicy.AttributePolicyDefinition)
                    {
                        // A definition with a null Actions collection is skipped.
                        if (apDefn.Actions != null && apDefn.Actions.Contains(deprecatedRuleId))
                        {
                            apDefn.Actions.Remove(deprecatedRuleId);
                            PolicyManagerWindowsService.GetLog().Trace("Deprecated 'New Distribution List' rule was removed!");

                            // The new id is added only if it is not already there, so no duplicate
                            // is created. Example: [X, retired, new] becomes [X, new], and
                            // [retired] becomes [new].
                            if (!apDefn.Actions.Contains(SharedGuids.NewDistributionListRuleId))
                            {
                                apDefn.Actions.Add(SharedGuids.NewDistributionListRuleId);
                                PolicyManagerWindowsService.GetLog().Trace("Replaced deprecated 'New Distribution List'!");
                            }

                            changed = true;
                        }
                    }
                }
            }

            if (changed)
            {
                // One save covers every attribute policy edited in the loop above.
                SaveAttributePolicyInfo(apHolder);
            }

            foreach (var policyRule in GetRulesObj().Where(x => (x.RuleId == SharedGuids.MyOffice365DLsRuleId)).OfType<Cyverex.PolicyManager.Common.PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);

                // Same swap as for attribute policies, applied to the rule's ReusableActions.
                if (policyRule.ReusableActions != null && policyRule.ReusableActions.Contains(deprecatedRuleId))
                {
                    policyRule.ReusableActions.Remove(deprecatedRuleId);
                    PolicyManagerWindowsService.GetLog().Trace("Deprecated 'New Distribution List' rule was removed!");
                    if (!policyRule.ReusableActions.Contains(SharedGuids.NewDistributionListRuleId))
                    {
                        policyRule.ReusableActions.Add(SharedGuids.NewDistributionListRuleId);
                        PolicyManagerWindowsService.GetLog().Trace("Replaced deprecated 'New Distribution List'!");
                    }

                    // Unlike the certify step, this rule is saved only when the retired id was
                    // present.
                    UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());
                }
            }

            foreach (var roleData in GetRoles())
            {
                PolicyManagerWindowsService.GetLog().Trace("Role to upgrade: {0}", roleData.RoleId);
                // Reset for each role, so that an attribute-policy change or an earlier role does
                // not cause an unchanged role to be saved.
                changed = false;

                if (roleData.RoleDefinition != null)
                {
                    foreach (RoleDefinition roleDefn in roleData.RoleDefinition)
                    {
                        if (roleDefn.Scope != null && roleDefn.Scope.AttributeSecurityDefinition != null)
                        {
                            foreach (var apDefn in roleDefn.Scope.AttributeSecurityDefinition)
                            {
                                if (apDefn.Actions != null && apDefn.Actions.Contains(deprecatedRuleId))
                                {
                                    apDefn.Actions.Remove(deprecatedRuleId);
                                    PolicyManagerWindowsService.GetLog().Trace("Deprecated 'New Distribution List' rule was removed!");

                                    if (!apDefn.Actions.Contains(SharedGuids.NewDistributionListRuleId))
                                    {
                                        apDefn.Actions.Add(SharedGuids.NewDistributionListRuleId);
                                        PolicyManagerWindowsService.GetLog().Trace("Replaced deprecated 'New Distribution List'!");
                                    }

                                    changed = true;
                                }
                            }
                        }
                    }

                    // Each changed role is saved on its own. A role whose RoleDefinition is null
                    // is never saved.
                    if (changed)
                    {
                        UpdateRole(roleData);
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeNewDistributionGroup<<");
        }

        /// <summary>
        /// Drops four specific action ids from the shared-mailbox rule's ReusableActions and keeps
        /// the rest in their original order.
        /// </summary>
        internal void DoUpgradeOffice365MailboxShared()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365MailboxShared>>");

            // Update MailboxShared_Rule_1 Rule
            foreach (var policyRule in GetRulesObj().Where(x => (x.RuleId == SharedGuids.MailboxSharedRuleId)).OfType<Cyverex.PolicyManager.Common.PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);

                if (policyRule.ReusableActions != null)
                {
                    // A copy is needed because the original list is cleared and then refilled from
                    // it. Without the copy, the entries would be gone before they could be read
                    // back.
                    var rUAs = new List<Guid>(policyRule.ReusableActions);
                    policyRule.ReusableActions.Clear();

                    // The ids in this list are removed from the rule. Any other id is kept.
                    var queryCtrls = new List<Guid>();
                    queryCtrls.Add(SharedGuids.NewOffice365SharedMailbox);
                    queryCtrls.Add(SharedGuids.Office365SharedMailboxProperties);
                    queryCtrls.Add(SharedGuids.Office365Mailbox);
                    queryCtrls.Add(SharedGuids.ObjectHistoryAction);

                    // Example: [A, Office365Mailbox, B, ObjectHistoryAction] becomes [A, B].
                    foreach (Guid rUA in rUAs)
                    {
                        if (!queryCtrls.Contains(rUA))
                        {
                            policyRule.ReusableActions.Add(rUA);

                            PolicyManagerWindowsService.GetLog().Trace("New web action order for Office 365 shared mailbox '{0}'", rUA);
                        }
                    }

                    // The rule is saved whenever ReusableActions is not null, even if none of the
                    // four ids was present.
                    UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365MailboxShared<<");
        }
		
        /// <summary>
        /// Adds the FormClearEmpty query setting to the two text-file update templates and to every
        /// rule whose SourceTemplateRuleId points at one of them.
        /// </summary>
        internal void DoUpgradeClearEmptySetting()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeClearEmptySetting>>");

            // Update rules
            foreach (var policyRule in GetRulesObj().Where(x => (x.RuleId == SharedGuids.TextFileDAUpdateADUsersPropertiesGuid || x.SourceTemplateRuleId == SharedGuids.TextFileDAUpdateADUsersPropertiesGuid
                                                              || x.RuleId == SharedGuids.TextFileDAUpdateO365UsersPropertiesGuid || x.SourceTemplateRuleId == SharedGuids.TextFileDAUpdateO365UsersPropertiesGuid)).OfType<Cyverex.PolicyManager.Common.PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);

                // The setting is added as "$False" only when no entry with that Id exists, so a
                // value already set on the rule is kept.
                if (policyRule.QueryVarVals.Exists(x => x.Id == "FormClearEmpty") == false)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormClearEmpty", "$False");

                    policyRule.QueryVarVals.Add(new ExtSetVal() { Id = "FormClearEmpty", Val = "$False" });

                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }

                // Every matching rule is saved, including ones that already had the setting.
                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeClearEmptySetting<<");
       }

        /// <summary>
        /// Adds a FormAlternateEmail action setting to the six Office 365 create and update import
        /// templates and to rules derived from them. The starting value depends on whether the rule
        /// is a create or an update variant.
        /// </summary>
        internal void DoUpgradeOffice365RulesAddAlternateEmail()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365RulesAddAlternateEmail>>");

            // Update rules
            foreach (var policyRule in GetRulesObj().Where(x => (x.RuleId == SharedGuids.ImportOracleDataCreateOffice365UsersGuid || x.SourceTemplateRuleId == SharedGuids.ImportOracleDataCreateOffice365UsersGuid
                                                              || x.RuleId == SharedGuids.ImportOracleDataUpdateOffice365UsersGuid || x.SourceTemplateRuleId == SharedGuids.ImportOracleDataUpdateOffice365UsersGuid
                                                              || x.RuleId == SharedGuids.ImportSqlDataCreateOffice365UsersGuid || x.SourceTemplateRuleId == SharedGuids.ImportSqlDataCreateOffice365UsersGuid
                                                              || x.RuleId == SharedGuids.ImportSqlDataUpdateOffice365UsersGuid || x.SourceTemplateRuleId == SharedGuids.ImportSqlDataUpdateOffice365UsersGuid
                                                              || x.RuleId == SharedGuids.TextfileCreateOffice365UsersGuid || x.SourceTemplateRuleId == SharedGuids.TextfileCreateOffice365UsersGuid
                                                              || x.RuleId == SharedGuids.TextfileUpdateOffice365UsersGuid || x.SourceTemplateRuleId == SharedGuids.TextfileUpdateOffice365UsersGuid)).OfType<Cyverex.PolicyManager.Common.PSQueryPolicyRule>())
            {
                // Create variants keep this empty string as the value.
                var value = "";
                if (policyRule.RuleId == SharedGuids.ImportOracleDataCreateOffice365UsersGuid || policyRule.SourceTemplateRuleId == SharedGuids.ImportOracleDataCreateOffice365UsersGuid
                    || policyRule.RuleId == SharedGuids.ImportSqlDataCreateOffice365UsersGuid || policyRule.SourceTemplateRuleId == SharedGuids.ImportSqlDataCreateOffice365UsersGuid
                    || policyRule.RuleId == SharedGuids.TextfileCreateOffice365UsersGuid || policyRule.SourceTemplateRuleId == SharedGuids.TextfileCreateOffice365UsersGuid)
                    value = "";
                // This check runs after the create check, so a rule matching both groups gets
                // "$Null". Example: a rule whose RuleId is the text-file create template and whose
                // SourceTemplateRuleId is the text-file update template gets "$Null".
                if (policyRule.RuleId == SharedGuids.ImportOracleDataUpdateOffice365UsersGuid || policyRule.SourceTemplateRuleId == SharedGuids.ImportOracleDataUpdateOffice365UsersGuid
                    || policyRule.RuleId == SharedGuids.ImportSqlDataUpdateOffice365UsersGuid || policyRule.SourceTemplateRuleId == SharedGuids.ImportSqlDataUpdateOffice365UsersGuid
                    || policyRule.RuleId == SharedGuids.TextfileUpdateOffice365UsersGuid || policyRule.SourceTemplateRuleId == SharedGuids.TextfileUpdateOffice365UsersGuid)
                    value = "$Null";
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);

                // Only a missing entry is added; an existing FormAlternateEmail value is left
                // untouched.
                if (policyRule.ActionVarVals.Exists(x => x.Id == "FormAlternateEmail") == false)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormAlternateEmail", value);

                    policyRule.ActionVarVals.Add(new ExtSetVal() { Id = "FormAlternateEmail", Val = value });

                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                // Saved for every matching rule, whether or not the setting was added.
                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365RulesAddAlternateEmail<<");
        }

        /// <summary>
        /// Adds FormMaxNumMembers = "0" to the query settings of the three
        /// membership-below-threshold templates and their derived rules.
        /// </summary>
        internal void DoUpgradeRulesMaxNumMembers()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRulesMaxNumMembers>>");

            // Update rules
            foreach (var policyRule in GetRulesObj().Where(x => (x.RuleId == SharedGuids.ADGroupsWithMembershipBelowThresholdGuid || x.SourceTemplateRuleId == SharedGuids.ADGroupsWithMembershipBelowThresholdGuid
                                                              || x.RuleId == SharedGuids.ExchangeDistributionGroupsWithMembershipBelowThresholdGuid || x.SourceTemplateRuleId == SharedGuids.ExchangeDistributionGroupsWithMembershipBelowThresholdGuid
                                                              || x.RuleId == SharedGuids.Office365DistributionGroupsWithMembershipBelowThresholdGuid || x.SourceTemplateRuleId == SharedGuids.Office365DistributionGroupsWithMembershipBelowThresholdGuid)).OfType<Cyverex.PolicyManager.Common.PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);

                // Added only when absent, so a threshold already configured on the rule survives.
                if (policyRule.QueryVarVals.Exists(x => x.Id == "FormMaxNumMembers") == false)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormMaxNumMembers", "0");

                    policyRule.QueryVarVals.Add(new ExtSetVal() { Id = "FormMaxNumMembers", Val = "0" });

                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }

                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRulesMaxNumMembers<<");
        }

        /// <summary>
        /// Swaps the FormClutterEnable action setting for FormFocusedInboxOn on the two
        /// mailbox-settings templates and their derived rules.
        /// </summary>
        internal void DoUpgradeRulesClutter()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRulesClutter>>");

            // Update rules
            foreach (var policyRule in GetRulesObj().Where(x => (x.RuleId == SharedGuids.Office365UsersMailboxPostCreationTasksGuid || x.SourceTemplateRuleId == SharedGuids.Office365UsersMailboxPostCreationTasksGuid
                                                              || x.RuleId == SharedGuids.ADUsersSetOffice365MailboxSettingsGuid || x.SourceTemplateRuleId == SharedGuids.ADUsersSetOffice365MailboxSettingsGuid)).OfType<Cyverex.PolicyManager.Common.PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);

                // Exists only decides whether to log. RemoveAll deletes every entry with this Id,
                // including duplicates.
                if (policyRule.ActionVarVals.Exists(x => x.Id == "FormClutterEnable"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' is ready for removing", "FormClutterEnable");

                    policyRule.ActionVarVals.RemoveAll(q => q.Id == "FormClutterEnable");

                    PolicyManagerWindowsService.GetLog().Trace("Setting is removed");
                }

                // FormFocusedInboxOn is added as "$Null" only if missing. This is independent of
                // whether FormClutterEnable was present.
                if (policyRule.ActionVarVals.Exists(x => x.Id == "FormFocusedInboxOn") == false)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormFocusedInboxOn", "$Null");

                    policyRule.ActionVarVals.Add(new ExtSetVal() { Id = "FormFocusedInboxOn", Val = "$Null" });

                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }

                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRulesClutter<<");
        }

        /// <summary>
        /// Narrows the ExecuteIf condition of the remote-mailbox post rule attached to the new
        /// shared mailbox rule. A rule is saved only when its condition was actually rewritten.
        /// </summary>
        internal void DoUpgradeRuleNewSharedMailbox()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRuleNewSharedMailbox>>");

            foreach (var policyRule in GetRulesObj().Where(x => (x.RuleId == SharedGuids.NewSharedMailboxRule)).OfType<Cyverex.PolicyManager.Common.PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", policyRule.RuleId);
                // Set only when a condition is replaced, so untouched rules are not rewritten.
                bool shouldUpdateRule = false;
                foreach (CmdLetCommand relatedRulesToRun in policyRule.RelatedRulesToRun)
                {
                    // ActionRuleId is rule actual Id wich is executed. (relatedRulesToRun - post management rules to execute)
                    Guid actionRuleId = RuleManager.GetPostRuleId(relatedRulesToRun);
                    // Related rules that resolve to any other post rule are left alone.
                    if (actionRuleId == SharedGuids.PredefinedNewUserCreateRemoteMailbox)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Related rule to upgrade: {0}", actionRuleId);
                        // Find the executeif condition
                        foreach (CmdLetParamsInfo behaviorParameter in relatedRulesToRun.BehaviorParameters)
                        {
                            // The parameter name is matched ignoring case. Both branches below
                            // break, so only the first ExecuteIf parameter of a related rule is
                            // ever examined.
                            if (string.Compare("ExecuteIf", behaviorParameter.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // The trimmed value must equal the old expression exactly,
                                // ignoring case. A customized condition does not match and is
                                // kept. After the rewrite the value no longer matches, so a second
                                // run changes nothing.
                                if (string.Compare("$MailboxCreateMode -eq 1 -or ($MailboxCreateMode -eq 3 -and $MailBoxType -eq 2)", behaviorParameter.Value.Trim(), StringComparison.OrdinalIgnoreCase) != 0)
                                {
                                    break;
                                }

                                PolicyManagerWindowsService.GetLog().Trace("Behaviour parameter '{0}' is ready for updating", behaviorParameter.ParamName);
                                // The new expression is the parenthesized clause of the old one
                                // with the "$MailboxCreateMode -eq 1 -or" alternative dropped.
                                behaviorParameter.Value = "($MailboxCreateMode -eq 3 -and $MailBoxType -eq 2)";

                                PolicyManagerWindowsService.GetLog().Trace("Behaviour parameter is updated");
                                shouldUpdateRule = true;
                                break;
                            }
                        }
                    }
                }

                if (shouldUpdateRule)
                {
                    UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRuleNewSharedMailbox<<");
        }

        /// <summary>
        /// Deletes the Office365Usage rule, replaces the mail body of the license-change rule with
        /// resource text, and then runs the four form-setting rewrites over any Office365Usage rule
        /// in the loaded list.
        /// </summary>
        internal void DoUpgradeOffice365LicensingChangeDetection()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365LicensingChangeDetection>>");

            Guid office365UsageId = SharedGuids.Office365Usage;
            // The delete happens before the rule list is loaded below.
            DeleteRule(office365UsageId.ToString());

            // Update LicenseChange_Rule_1
            List<PolicyRule> allPolicyRules = GetRulesObj();

            // The single loaded list serves both loops. The typed foreach casts each
            // license-change match to PSQueryPolicyRule.
            foreach (PSQueryPolicyRule policyRule in allPolicyRules.Where(a => a.RuleId == SharedGuids.LicenseChangeRule))
            {
                // The try wraps each rule, so a failure is logged and the loop moves on to the
                // next rule.
                try
                {
                    bool ruleChanged = false;
                    // Nothing is done when OutputVarVals is null or empty.
                    if (policyRule.OutputVarVals != null && policyRule.OutputVarVals.Count > 0)
                    {
                        // Find returns the first entry with this Id, so only that entry is
                        // updated.
                        ExtSetVal rUA = policyRule.OutputVarVals.Find(z => z.Id == "FormMailbody");

                        // An existing, non-null FormMailbody is overwritten wholesale with the
                        // resource text. A missing entry is not added, and the rule is then not
                        // saved.
                        if (rUA != null && rUA.Val != null)
                        {
                            rUA.Val = Resource.LicenseDetextionRuleText;
                            ruleChanged = true;
                        }
                    }

                    if (ruleChanged)
                    {
                        UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());
                    }
                }
                catch (Exception ex)
                {
                    // The exception is passed to the trace log together with the method marker.
                    PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpgradeOffice365LicensingChangeDetection>>");
                }
            }

            // Update Office365Usage_Rule_1
            foreach (var policyRule in allPolicyRules.Where(x => x.RuleId == SharedGuids.Office365Usage).OfType<PSQueryPolicyRule>())
            {
                // Matches on RuleId only. It runs the same four TryUpgradeExtSetVal triples as the
                // certify step against every ActionVarVals entry.
                PolicyManagerWindowsService.GetLog().Trace("Rule to remove: {0}", policyRule.RuleId);

                foreach (ExtSetVal rUA in policyRule.ActionVarVals)
                {
                    string id = "FormOfficePropertiesToDisplay";
                    string oldVal = "DisplayName~Display Name,Email,Description";
                    string newVal = "displayName~Display Name,mail~Email,description~Description,csvaLastFileAccessTimestamp~Last File Access,csvaLastPost~Last Post";

                    TryUpgradeExtSetVal(rUA, id, oldVal, newVal);

                    id = "FormFirstPageInstruction";
                    oldVal = "Use this form to complete the group certification process.";
                    newVal = "Use this form to complete the certification process.";

                    TryUpgradeExtSetVal(rUA, id, oldVal, newVal);

                    id = "FormSecondPageInstruction";
                    oldVal = "Please review and certify the members of this group.";
                    newVal = "Please review the list of members.";

                    TryUpgradeExtSetVal(rUA, id, oldVal, newVal);

                    id = "FormSingoff";
                    oldVal = "I attest to the above statement";
                    newVal = "I agree to the above statement";

                    TryUpgradeExtSetVal(rUA, id, oldVal, newVal);
                }

                // Saved unconditionally after the entries are processed.
                UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml());

                // As in the certify step, only the first matching rule is processed.
                break;
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365Usage<<");
        }
    }
}
