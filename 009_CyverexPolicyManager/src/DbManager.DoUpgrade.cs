/*
 * Upgrade steps for stored rules, roles, extension settings and admin units, all kept in one part
 * of DbManager. Most methods follow one pattern. They load every rule with GetRulesObj and keep
 * those whose RuleId or SourceTemplateRuleId equals a shared GUID, so rules copied from a template
 * are upgraded along with the template itself. They keep only PSQueryPolicyRule instances and add
 * a setting only when its Id is absent. Each matching rule is then written back through UpdateRule
 * with ToXml(false). DoUpgradeAdminUnits instead gives visible web action rules an admin unit
 * chosen by their first label, creating units where no name matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Client.Api.Groups;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Adds the query setting FormSuspendedGroups with value ExcludeSuspended to the AD groups
        /// certification review rule and every rule whose SourceTemplateRuleId points at it. An
        /// existing FormSuspendedGroups entry keeps its value, so running this twice adds nothing.
        /// </summary>
        internal void DoUpgradeADGroupsCertificationReview2()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeADGroupsCertificationReview2>>");
            // OfType drops matching rules that are not PSQueryPolicyRule, so they are neither
            // changed nor saved.
            var rules = GetRulesObj().Where(x => x.RuleId == SharedGuids.ADGroupsCertificationReviewRuleId || x.SourceTemplateRuleId == SharedGuids.ADGroupsCertificationReviewRuleId).OfType<PSQueryPolicyRule>();
            foreach (var rule in rules)
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);
                if (!rule.QueryVarVals.Exists(x => x.Id == "FormSuspendedGroups"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormSuspendedGroups", "ExcludeSuspended");
                    rule.QueryVarVals.Add(new ExtSetVal { Id = "FormSuspendedGroups", Val = "ExcludeSuspended" });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                // The rule is written back even when the setting was already present and nothing
                // changed.
                UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeADGroupsCertificationReview2<<");
        }

        /// <summary>
        /// Adds the default role with this fixed Guid when GetRoles has no role with that id. If
        /// _defaultRoles holds several entries with the id, AddRole is called for each of them.
        /// </summary>
        internal void DoUpgradeRoles()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRoles>>");

            if (!GetRoles().Any(x => x.RoleId == new Guid("00000000-0000-0000-0000-000000000007")))
            {
                foreach(var role in _defaultRoles.Where(a => a.RoleId == new Guid("00000000-0000-0000-0000-000000000007")))
                {
                    AddRole(role);
                }
            }   

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRoles<<");
        }

        /// <summary>
        /// Sets Office365_GetFormatDataWorkaround in the Office365Ext settings to the text "$null".
        /// When GetExtSettings has no entry with that Id, nothing is saved.
        /// </summary>
        internal void DoUpgradeGetFormatDataWorkaround()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeGetFormatDataWorkaround>>");
            var set = GetExtSettings("Office365Ext").FirstOrDefault(a => a.Id == "Office365_GetFormatDataWorkaround");
            if (set != null)
            {
                set.Val = "$null";
                // Only the one changed setting is passed to SaveExtSettings, not the whole list
                // read above.
                SaveExtSettings("Office365Ext", new[] {set});
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeGetFormatDataWorkaround<<");
        }

        /// <summary>
        /// Matches three rule ids, each one both as RuleId and as SourceTemplateRuleId, so
        /// templates, predefined rules and their copies are all covered.
        /// </summary>
        internal void DoUpgradeOneDrivePostCreationTasks()
        {   
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOneDrivePostCreationTasks>>");
            var rules = GetRulesObj().Where(x =>
                x.RuleId == SharedGuids.Office365UsersOneDrivepostcreationtasks || x.SourceTemplateRuleId == SharedGuids.Office365UsersOneDrivepostcreationtasks ||
                x.RuleId == SharedGuids.PredefinedNewUserOneDrivePostCreationTemplate || x.SourceTemplateRuleId == SharedGuids.PredefinedNewUserOneDrivePostCreationTemplate ||
                x.RuleId == SharedGuids.PredefinedNewUserOneDrivePostCreation || x.SourceTemplateRuleId == SharedGuids.PredefinedNewUserOneDrivePostCreation
            ).OfType<PSQueryPolicyRule>();
            foreach (var rule in rules)
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);
                // The three action settings are checked one at a time. A rule that already has
                // some of them gets only the missing ones, and values already set are never
                // replaced.
                if (!rule.ActionVarVals.Exists(x => x.Id == "FormLetOutsidePeopleAccess"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormLetOutsidePeopleAccess", "$Null");
                    rule.ActionVarVals.Add(new ExtSetVal { Id = "FormLetOutsidePeopleAccess", Val = "$Null" });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                if (!rule.ActionVarVals.Exists(x => x.Id == "FormAccessType"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormAccessType", "ExternalUserAndGuestSharing");
                    rule.ActionVarVals.Add(new ExtSetVal { Id = "FormAccessType", Val = "ExternalUserAndGuestSharing" });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                if (!rule.ActionVarVals.Exists(x => x.Id == "FormStorageQuotaGB"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormStorageQuotaGB", "$Null");
                    rule.ActionVarVals.Add(new ExtSetVal { Id = "FormStorageQuotaGB", Val = "$Null" });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOneDrivePostCreationTasks<<");
        }

        /// <summary>
        /// Assigns an admin unit to every visible web action PSQuery rule that has none, choosing
        /// the unit by the rule's first label. The chain is: label name, then an existing unit with
        /// that name, otherwise a new unit seeded with settings collected from the forms those
        /// rules use.
        /// </summary>
        public void DoUpgradeAdminUnits(List<PmExtension> modules)
        {
            // Runs before any unit or rule is read here, with true as its second argument.
            ValidateAdminUnits(modules, true);

            var adminUnitsDef = new Dictionary<string,Guid>();
            foreach (var pmExtension in modules)
            {
                if (pmExtension.PredefinedAdminUnits != null && pmExtension.PredefinedAdminUnits.Count > 0)
                {
                    foreach (var predefinedAdminUnit in pmExtension.PredefinedAdminUnits)
                    {
                        adminUnitsDef[predefinedAdminUnit.Name] = predefinedAdminUnit.Id;
                    }
                }
            }            
            if (!adminUnitsDef.ContainsKey(Resource.VAReNameOffice365Old))
            {
                adminUnitsDef[Resource.VAReNameOffice365Old] = SharedGuids.PredefinedAdminUnitMicrosoft365;
            }
            if (!adminUnitsDef.ContainsKey(Resource.VAReNameSSOld))
            {
                adminUnitsDef[Resource.VAReNameSSOld] = SharedGuids.PredefinedAdminUnitSelfService;
            }
            
            
            // Maps admin unit names from GetWebQueryAdminUnits to their ids. If two units share a
            // name, the later one wins. The old Office 365 and self-service names are mapped to
            // the predefined unit ids only when no stored unit already uses those names.
            var webAdminUnits = GetWebQueryAdminUnits();
            var adminUnits = new Dictionary<string, Guid>();
            foreach (var webAdminUnit in webAdminUnits)
            {
                adminUnits[webAdminUnit.Name] = webAdminUnit.AdminUnitId;
            }
            if (!adminUnits.ContainsKey(Resource.VAReNameOffice365Old))
            {
                adminUnits[Resource.VAReNameOffice365Old] = SharedGuids.PredefinedAdminUnitMicrosoft365;
            }
            if (!adminUnits.ContainsKey(Resource.VAReNameSSOld))
            {
                adminUnits[Resource.VAReNameSSOld] = SharedGuids.PredefinedAdminUnitSelfService;
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeAdminUnits>>");
            var allRules = GetRulesObj();
            var rules = allRules.Where(x => x.RuleType == RuleTypeEnum.WebAction && x.Type == RuleTypeHandleEnum.PSQuery).OfType<PSQueryPolicyRule>();
            foreach (var rule in rules)
            {
                // Skips rules hidden through their web form flags and rules that already have an
                // AdminUnitId. Because assigned rules are skipped, running this again does not
                // reassign them. A null AdminUnitId and Guid.Empty both count as unassigned.
                if (!(rule.WebFormDefinition != null && rule.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.Hidden)) && (rule.AdminUnitId == null || rule.AdminUnitId == Guid.Empty))
                {
                    // Rules without labels are left unchanged and are not saved.
                    if (rule.Labels != null && rule.Labels.Count > 0)
                    {
                        var labelName = rule.Labels[0];
                        Guid? adminUnitId = null;
                        // A known label reuses the unit id. An unknown one leads to building and
                        // saving a new unit below.
                        if (adminUnits.ContainsKey(labelName))
                        {
                            adminUnitId = adminUnits[labelName];
                        }
                        else
                        {
                            // Collects stored web action PSQuery rules whose first label equals
                            // this one, only to read their FormId values. The current rule passes
                            // the same filter, so it is included.
                            var webQueryRules = allRules.Where(x => x.RuleType == RuleTypeEnum.WebAction && x.Type == RuleTypeHandleEnum.PSQuery && x.Labels != null && x.Labels.Count > 0 && x.Labels[0] == labelName).OfType<PSQueryPolicyRule>().ToList();
                            var refForms = new Dictionary<string,List<ExtSetVal>>();

                            foreach (var pmExtension in modules)
                            {
                                if (pmExtension.BusinessRules != null && pmExtension.BusinessRules.Count > 0)
                                {
                                    // Business rules from every module are added without any label
                                    // filter, so their form ids feed every unit created here. Only
                                    // PSQuery rules not hidden by their web form flags are taken.
                                    webQueryRules.AddRange(pmExtension.BusinessRules.Where(r => r.Type == RuleTypeHandleEnum.PSQuery && (r.WebFormDefinition == null || !r.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.Hidden))).ToList());
                                }

                                if (pmExtension.AdminUnitConfigurations != null && pmExtension.AdminUnitConfigurations.Count > 0)
                                {
                                    foreach (var adminUnitConfiguration in pmExtension.AdminUnitConfigurations)
                                    {
                                        // Keys by RefFormsId and creates the list even when a
                                        // configuration has no properties. Configurations with the
                                        // same RefFormsId, in one module or across modules, add to
                                        // one shared list.
                                        if (!refForms.ContainsKey(adminUnitConfiguration.RefFormsId))
                                        {
                                            refForms[adminUnitConfiguration.RefFormsId] = new List<ExtSetVal>();
                                        }
                                        if (adminUnitConfiguration.RefFormProperties != null)
                                        {
                                            foreach (var refFormProperty in adminUnitConfiguration.RefFormProperties)
                                            {
                                                if (refFormProperty.Setting != null)
                                                {
                                                    // A non-blank WizardInitValueOnUpgrade becomes the
                                                    // value. Without one, only the two action scope
                                                    // settings are still added, with an empty string,
                                                    // and any other setting is skipped. For example, a
                                                    // property for AdminUnitFormActionScopeMove with no
                                                    // upgrade value yields the pair
                                                    // (AdminUnitFormActionScopeMove, "").
                                                    if (!String.IsNullOrWhiteSpace(refFormProperty.WizardInitValueOnUpgrade))
                                                    {
                                                        refForms[adminUnitConfiguration.RefFormsId].Add(new ExtSetVal { Id = refFormProperty.Setting.Id, Val = refFormProperty.WizardInitValueOnUpgrade });
                                                    }
                                                    else if (refFormProperty.Setting.Id == "AdminUnitFormActionScopeAdditional" || refFormProperty.Setting.Id == "AdminUnitFormActionScopeMove")
                                                    {
                                                        refForms[adminUnitConfiguration.RefFormsId].Add(new ExtSetVal { Id = refFormProperty.Setting.Id, Val = String.Empty });
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }

                            // FormId may hold several ids separated by commas. They are split,
                            // trimmed, cleared of blanks and deduplicated, so " A, B,,A" gives the
                            // set {A, B}.
                            var refIds = new HashSet<string>();
                            if (webQueryRules.Count > 0)
                            {
                                foreach (var refId in webQueryRules.Select(c => c.FormId).ToList())
                                {
                                    if (!String.IsNullOrWhiteSpace(refId))
                                    {
                                        foreach (var refIdx in refId.Split(','))
                                        {
                                            var key = refIdx.Trim();
                                            if (!String.IsNullOrWhiteSpace(key))
                                            {
                                                refIds.Add(key);
                                            }
                                        }
                                    }
                                }
                            }
                            // Merges the settings of every referenced form into one list, and the
                            // first value seen for an Id wins. HashSet enumeration order is not
                            // specified, so when two forms give different values for the same Id,
                            // the kept value is not fixed by this code.
                            var settingsVals = new List<ExtSetVal>();
                            if (refIds.Count > 0)
                            {
                                foreach(var key in refIds){
                                    if (refForms.ContainsKey(key))
                                    {
                                        foreach (var extSetVal in refForms[key])
                                        {
                                            if (!settingsVals.Any(se => se.Id == extSetVal.Id))
                                            {
                                                settingsVals.Add(extSetVal);
                                            }
                                        }
                                    }
                                }
                            }

                            // The new id is stored under the label at once, so later rules with
                            // the same first label reuse this unit instead of creating another
                            // one.
                            adminUnitId = Guid.NewGuid();
                            adminUnits[labelName] = adminUnitId.Value;
                            var webAdminUnit = new AdminUnitWebQuery
                            {
                                AdminUnitId = adminUnitId.Value,
                                Name = labelName,
                                CustomSettingsDef = new List<PoShSetting>(),
                                CustomSettingsVals = new List<ExtSetVal>(),
                                Description = String.Empty,
                                Enabled = true,
                                SettingsVals = settingsVals
                            };

                            // The unit is saved before the rule that refers to it is updated.
                            UpdateAdminUnit(webAdminUnit);
                        }

                        if (adminUnitId != null)
                        {
                            // The lookup above used the old label names, which map to the
                            // predefined unit ids. Only after that is the first label renamed to
                            // the current name. For example, a rule labelled with the old Office
                            // 365 name gets PredefinedAdminUnitMicrosoft365, unless a stored unit
                            // already uses that name, and is then relabelled VAReNameOffice365.
                            if (labelName == Resource.VAReNameOffice365Old)
                            {
                                rule.Labels[0] = Resource.VAReNameOffice365;
                            }

                            if (labelName == Resource.VAReNameSSOld)
                            {
                                rule.Labels[0] = Resource.VAReNameSS;
                            }

                            // Only rules that reach this point are written back. Skipped rules
                            // keep their stored XML as it was.
                            rule.AdminUnitId = adminUnitId.Value;
                            var id = rule.RuleId;
                            UpdateRule(id.ToString(), rule.ToXml(false));
                        }
                    }
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeAdminUnits<<");
        }

        /// <summary>
        /// Adds FormValidateSuffixWithO365 ($True) and FormCreateGroupsUsingAD ($False) to the new
        /// distribution group rule and rules derived from it, each only when absent.
        /// </summary>
        public void DoUpgradeNewDistributionGroup731()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeNewDistributionGroup731>>");
            var rules = GetRulesObj().Where(x => x.RuleId == SharedGuids.NewDLGroupRule || x.SourceTemplateRuleId == SharedGuids.NewDLGroupRule).OfType<PSQueryPolicyRule>();
            foreach (var rule in rules)
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);
                if (!rule.ActionVarVals.Exists(x => x.Id == "FormValidateSuffixWithO365"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormValidateSuffixWithO365", "$True");
                    rule.ActionVarVals.Add(new ExtSetVal { Id = "FormValidateSuffixWithO365", Val = "$True" });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                if (!rule.ActionVarVals.Exists(x => x.Id == "FormCreateGroupsUsingAD"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormCreateGroupsUsingAD", "$False");
                    rule.ActionVarVals.Add(new ExtSetVal { Id = "FormCreateGroupsUsingAD", Val = "$False" });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeNewDistributionGroup731<<");
        }

        /// <summary>
        /// Adds the action setting FormAddressType with value smtp when it is absent. It then
        /// passes each query setting to TryUpgradeExtSetVal with the FormSelectProperties id and an
        /// old and a new column list.
        /// </summary>
        public void DoUpgradeADUsersSetProxyAddresses731()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeADUsersSetProxyAddresses731>>");
            var rules = GetRulesObj().Where(x => x.RuleId == SharedGuids.ADUsersSetProxyAddressesRuleId || x.SourceTemplateRuleId == SharedGuids.ADUsersSetProxyAddressesRuleId).OfType<PSQueryPolicyRule>();
            foreach (var rule in rules)
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);
                if (!rule.ActionVarVals.Exists(x => x.Id == "FormAddressType"))
                {
                    PolicyManagerWindowsService.GetLog().Trace("Setting '{0}' with value '{1}' is ready for adding", "FormAddressType", "smtp");
                    rule.ActionVarVals.Add(new ExtSetVal { Id = "FormAddressType", Val = "smtp" });
                    PolicyManagerWindowsService.GetLog().Trace("Setting is added");
                }
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", rule.RuleId);
                foreach (var extSetVal in rule.QueryVarVals)
                {
                    var id = "FormSelectProperties";
                    // The two lists differ only in that the new one inserts mail after
                    // UserPrincipalName.
                    var modfiedValueFrom = "Name,GivenName,Surname,Initials,DistinguishedName,SamAccountName,UserPrincipalName,proxyAddresses,WhenCreated";
                    var modfiedValueTo = "Name,GivenName,Surname,Initials,DistinguishedName,SamAccountName,UserPrincipalName,mail,proxyAddresses,WhenCreated";
                    TryUpgradeExtSetVal(extSetVal, id, modfiedValueFrom, modfiedValueTo);
                }
                UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeADUsersSetProxyAddresses731<<");
        }

        /// <summary>
        /// Replaces all query settings of the Office 365 recycle bin web query, and of rules
        /// derived from it, with nine fixed entries. Any customised query value is lost, and each
        /// run gives the same result.
        /// </summary>
        internal void DoUpgradeO365RecycleBinWebQuery731()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeO365RecycleBinWebQuery731>>");
            var webQueryRecycleBinUsers = GetRulesObj().Where(x => x.RuleId == SharedGuids.WebQueryOffice365RecycleBinUsersRuleId || x.SourceTemplateRuleId == SharedGuids.WebQueryOffice365RecycleBinUsersRuleId).OfType<PSQueryPolicyRule>();
            foreach (var recycleBinUsers in webQueryRecycleBinUsers)
            {
                // Clears only a list that already has items. The Add calls below then start from
                // an empty list.
                if (recycleBinUsers.QueryVarVals != null && recycleBinUsers.QueryVarVals.Count > 0)
                {
                    recycleBinUsers.QueryVarVals.Clear();
                }

                // Some entries get a null Val and others the text "$Null". These are different
                // values and are stored exactly as given.
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormAdminUnitId", Val = null });
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormCMDFilter", Val = "$Null" });
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormPropertiesToDisplay", Val = "$Guardian_DefWebColumnsOffice365UsersRecycleBin" });
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormRequiredProperties", Val = null });
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormFilter", Val = "$Null" });
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormSort", Val = "$Null" });
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormMaxResults", Val = "$CyverexWebMaxResultsSet" });
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormCMDFilterOData", Val = "$Null" });
                recycleBinUsers.QueryVarVals.Add(new ExtSetVal { Id = "FormInitializationScript", Val = null });

                PolicyManagerWindowsService.GetLog().Trace(String.Format("Fix:>>{0}", recycleBinUsers.RuleId));
                // Each matching rule is saved, whether or not its settings differed from the fixed
                // set.
                UpdateRule(recycleBinUsers.RuleId.ToString(), recycleBinUsers.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeO365RecycleBinWebQuery731<<");
        }

        /// <summary>
        /// Edits the comma-separated column list in AD_DefWebColumnsGroups. It removes one
        /// GroupCategory entry and one GroupScope entry and makes sure a CyverexGroupType column
        /// exists. For example, "Name~Name,GroupCategory~Category,GroupScope~Scope" becomes
        /// "Name~Name,CyverexGroupType~Group Type".
        /// </summary>
        public void DoUpgradeGroupColumnsSettings800()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeGroupColumnsSettings800>>");

            // Nothing happens when the settings list is null, or when the entry is missing or
            // blank.
            var extSettings = GetExtSettings("PM.Ext.AD");
            if (extSettings != null)
            {
                var defWebColumnsGroups = extSettings.Find(s => s.Id == "AD_DefWebColumnsGroups");
                if (defWebColumnsGroups != null && !String.IsNullOrWhiteSpace(defWebColumnsGroups.Val))
                {
                    // RemoveEmptyEntries drops empty items, so "A,,B" is rejoined as "A,B", but
                    // only when some other change causes a save.
                    var defWebColumnsGroupsValues = defWebColumnsGroups.Val.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var hasModifications = false;
                    // Only the first entry with this prefix, in any letter case, is removed. A
                    // second GroupCategory entry would stay.
                    var itemToRemove = defWebColumnsGroupsValues.FirstOrDefault(a => a.StartsWith("GroupCategory", StringComparison.OrdinalIgnoreCase));
                    if (itemToRemove != null)
                    {
                        defWebColumnsGroupsValues.Remove(itemToRemove);
                        hasModifications = true;
                    }
                    itemToRemove = defWebColumnsGroupsValues.FirstOrDefault(a => a.StartsWith("GroupScope", StringComparison.OrdinalIgnoreCase));
                    if (itemToRemove != null)
                    {
                        defWebColumnsGroupsValues.Remove(itemToRemove);
                        hasModifications = true;
                    }
                    // This prefix check is case-sensitive, unlike the removals above. A
                    // "cyverexGroupType" entry would not count, and another entry would be added.
                    if (defWebColumnsGroupsValues.All(c => !c.StartsWith("CyverexGroupType")))
                    {
                        hasModifications = true;
                        defWebColumnsGroupsValues.Add("CyverexGroupType~Group Type");
                    }
                    // The whole PM.Ext.AD settings list is saved, and only when an entry was
                    // removed or the CyverexGroupType column was added.
                    if (hasModifications)
                    {
                        defWebColumnsGroups.Val = String.Join(",", defWebColumnsGroupsValues);
                        SaveExtSettings("PM.Ext.AD", extSettings);
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeGroupColumnsSettings800<<");
        }
    }
}
