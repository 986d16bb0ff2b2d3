/*
 * Migrates stored Policy Manager configuration to newer formats, one public method per step. Each
 * step reads the stored rules through GetRulesObj, changes rule settings, attribute policy
 * sections or web role definitions in memory, and writes the result back through UpdateRule,
 * SaveAttributePolicyInfo, UpdateRole or SaveExtSettings. The two attribute-policy steps load the
 * current AttributePolicyHolder, create it when none exists, append new sections and save it. The
 * web roles step first derives attribute policy sections from extension-register tags, then
 * rebuilds the web role scopes, and finally raises the configuration database version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using Cyverex.PolicyManager.Common;
using Cyverex.Api.Core;
using System.ServiceModel;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Microsoft.Web.Administration;
using static Cyverex.PolicyManager.PolicyManagerWindowsService;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Moves the "other properties" of trigger rules into one new attribute policy section.
        /// Rules that yield the same attribute list share one definition whose Actions list
        /// collects their rule ids.
        /// </summary>
        public void DoMigrationOtherProptoAttrPolicy()
        {
            GetLog().Trace("DoMigrationOtherProptoAttrPolicy>>");
            // Rules matched through this set, directly or through SourceTemplateRuleId, are
            // migrated with a limit of 5 other properties. The remaining trigger rules use 15.
            var migOtherPropTriggerRuleGuids = new Guid[] { SharedGuids.NewUserRule, SharedGuids.NewDLGroupRule, SharedGuids.CloneUserRule };
            // A rule qualifies when its own id or the id of the template it was copied from is in
            // this set, so copies of these templates are migrated too.
            var migrationTrigersRuleGuids = new Guid[] { SharedGuids.NewUserRule, SharedGuids.NewDLGroupRule, SharedGuids.CloneUserRule, SharedGuids.SSUserPropertiesRule, SharedGuids.TemplateUserPropertiesRule, SharedGuids.UserPropertiesRule, SharedGuids.GroupPropertiesRule };
            var rules = GetRulesObj();
            var sPol = GetAttributePolicyInfo();
            // The section is built before any rule is examined, but it is stored only when at
            // least one definition is added to it. UseTrusteesRule is false and the trustees rule
            // is created with no objects and no query commands.
            var attrPreblockRule = new AttributePolicySectionData()
            {
                Id = Guid.NewGuid(),
                IsDisabled = false,
                Name = Resource.MigrateOtherPropertiesToAttrPolicySectionName,
                AttributePolicyDefinition = new List<AttributePolicyDefinition>(),
                UseTrusteesRule = false,
                TrusteesRule = new GroupMembershipRule()
                {
                    Id = Guid.NewGuid(),
                    Type = MembershipTypenum.Members,
                    Order = 1,
                    RuleQueryCommands = new List<CmdLetCommand>(),
                    Objects = new List<ObjectIdentity>()
                }
            };
            // Maps each migrated rule's RuleId to the attribute list produced for it.
            // Dictionary.Add throws on a repeated key, so each qualifying rule must have its own
            // RuleId.
            var ADProptoAttrPolDef = new Dictionary<Guid, List<AttributePolicyInfo>>();
            // filter OTHER ATTR fields -> attribute policy map
            foreach ( var r in rules.Where(x => migrationTrigersRuleGuids.Contains(x.RuleId) || migrationTrigersRuleGuids.Contains(x.SourceTemplateRuleId))
                                    .ToList() )
            {
                // Example: a copy of the clone-user template is called with 5, while a copy of the
                // group-properties template is called with 15.
                var res = GetMigrationOtherProptoAttrPolicy((PSQueryPolicyRule)r, (migOtherPropTriggerRuleGuids.Contains(r.RuleId) || migOtherPropTriggerRuleGuids.Contains(r.SourceTemplateRuleId)) ? 5 : 15 /* maxOtherProps */);
                // A null result leaves the rule out of the map, so it gets no definition.
                if (res != null)
                {
                    ADProptoAttrPolDef.Add(r.RuleId, res);
                }
            }
            // generate new attr policy groups
            foreach ( var ap in ADProptoAttrPolDef )
            {
                // Groups rules by identical attribute lists. Example: if rules A and B give the
                // same list and rule C a different one, the section ends with two definitions,
                // with Actions {A, B} and {C}.
                bool groupFound = false;
                foreach ( var group in attrPreblockRule.AttributePolicyDefinition )
                {
                    // The two lists are compared through their serialized text with an ordinal
                    // comparison, so they match only when every item and its order are the same. A
                    // new group is created only when no existing group matches, so at most one
                    // group matches here.
                    if (String.CompareOrdinal(ObjectCopier.Serialize(group.AttributesInfo), ObjectCopier.Serialize(ap.Value)) == 0 )
                    {
                        group.Actions.Add(ap.Key);
                        groupFound = true;
                    }
                }
                // No existing group had this attribute list, so a definition is started for it
                // with this rule as its only action, covering all admin units and all web queries.
                if (groupFound == false )
                {
                    var groupDef = new AttributePolicyDefinition()
                    {
                        Id = Guid.NewGuid(),
                        IsDisabled = false,
                        Order = 0,
                        AllAdminUnits = true,
                        AdminUnit = new List<string>(),
                        AllWebQueries = true,
                        WebQueries = new List<Guid>(),
                        AllActions = false,
                        Actions = new List<Guid> { ap.Key },
                    };
                    // The definition takes the list object from the map, not a copy.
                    groupDef.AttributesInfo = ap.Value;
                    attrPreblockRule.AttributePolicyDefinition.Add(groupDef);
                }
            }
            // Nothing is saved when no rule produced an attribute list.
            if ( attrPreblockRule.AttributePolicyDefinition.Count > 0)
            {
                // When no policy holder exists yet, a new one is created, as in
                // DoUpgradeToNewWebRolesFormat.
                if (sPol == null)
                {
                    sPol = new AttributePolicyHolder()
                    {
                        AttributePolies = new List<AttributePolicySectionData>()
                    };
                }
                // The new section is appended after any sections already in the holder, and the
                // whole holder is saved.
                sPol.AttributePolies.Add(attrPreblockRule);
                SaveAttributePolicyInfo(sPol);
            }
            GetLog().Trace("DoMigrationOtherProptoAttrPolicy<<");
        }

        /// <summary>
        /// Converts the PMWeb role from scopes based on lists of available web rules to scopes
        /// based on attribute security definitions. A first pass over the role definitions turns
        /// extension-register tags into attribute policy sections. A second pass builds the new
        /// scopes.
        /// </summary>
        public void DoUpgradeToNewWebRolesFormat()
        {
            GetLog().Trace("DoUpgradeToNewWebRolesFormat>>");
            var roles = _GetRoles();
            var wRules = new List<PSQueryPolicyRule>();
            foreach (var r in GetRulesObj())
            {
                // The direct cast requires every stored rule to be a PSQueryPolicyRule, and any
                // other type throws InvalidCastException.
                wRules.Add((PSQueryPolicyRule)r);
            }
            // Used in the second pass as a lookup from an ordinary web rule id to its default
            // action ids.
            var RuletoDefaultActions = new AttributePolicyHelprer(wRules, true);
            var wRole = roles.Find((r) => r.RoleType == RoleTypeEnum.PMWeb);
            // With no PMWeb role the method returns here, so nothing is saved and UpgradeDbVersion
            // is not called.
            if (wRole == null)
            {
                return;
            }
            // Legacy Dashboarrds rule IDs
            var dashboardRuleIds = new HashSet<Guid>();
            // First pass. dashboardRuleIds outlives this loop and collects extension-register rule
            // ids from definitions that contain no ordinary rules, for use in the second pass.
            foreach (var rDef in wRole.RoleDefinition)
            {
                var AttrDefs = new Dictionary<Guid /*Rule Id*/, RulesRestrcitions>();
                var formEnabledRules = new HashSet<Guid>();
                var ruleRules = new HashSet<Guid>();
                var extRegRules = new HashSet<Guid>();

                var dashboardRules = new HashSet<Guid>();
                // Each available rule falls into exactly one bucket, checked in this order: custom
                // form, dashboard, ordinary (any type other than ExtensionRegister), and extension
                // register.
                foreach (var r in rDef.Scope.AvailableWebRules)
                {
                    var rId = r.RuleId;
                    // Scope entries whose rule id is not among the stored rules are skipped.
                    var rule = wRules.Find( z => z.RuleId == rId);
                    if (rule != null)
                    {
                        if (rule.WebFormDefinition != null && rule.WebFormDefinition.Flags == RulesFlagsEnum.HasCustomForm)
                        {
                            formEnabledRules.Add(rId);
                        }
                        else if (SharedGuids.IsDashboardRule(rule))
                        {
                            dashboardRules.Add(rId);
                        }
                        else if (rule.Type != RuleTypeHandleEnum.ExtensionRegister)
                        {
                            ruleRules.Add(rId);
                        }
                        else
                        {
                            extRegRules.Add(rId);
                            // Only extension-register entries with a non-blank Tag carry
                            // read-only, hidden and required restrictions to migrate.
                            if (!String.IsNullOrWhiteSpace(r.Tag))
                            {
                                var rRestr = RuleRestrictionsHelper.GetRulesRestrcitionsFromTag(r.Tag);
                                // When the same rule id appears more than once in a scope, the
                                // restrictions from its first tagged entry are kept.
                                if (!AttrDefs.ContainsKey(rId))
                                {
                                    AttrDefs.Add(rId, rRestr);
                                }
                            }
                        }
                    }
                }
                // Example: a definition that lists only extension-register rules E1 and E2 adds
                // both to dashboardRuleIds, while a definition that also lists any ordinary rule
                // adds none.
                if (ruleRules.Count == 0 && extRegRules.Count > 0)
                {
                    foreach( var r in extRegRules)
                    {
                        dashboardRuleIds.Add(r);
                    }
                }
                
                if (AttrDefs.Count > 0)
                {
                    // The holder is reloaded for each role definition, so sections saved for
                    // earlier definitions are kept and the new section is appended to them.
                    var a = GetAttributePolicyInfo();
                    if (a == null)
                    {
                        a = new AttributePolicyHolder()
                        {
                            AttributePolies = new List<AttributePolicySectionData>()
                        };
                    }
                    // One section is created per role definition, and it applies only to that
                    // definition's trustees.
                    var pSect = new AttributePolicySectionData()
                    {
                        Id = Guid.NewGuid(),
                        Name = "Migrated Attribute Security Policy",
                        IsDisabled = false,
                        UseTrusteesRule = true,
                        TrusteesRule = rDef.TrusteesRule,
                        AttributePolicyDefinition = new List<AttributePolicyDefinition>()
                    };
                    foreach (var k in AttrDefs)
                    {
                        var rRestr = k.Value;
                        // Collects every property named in any of the three restriction lists
                        // once, ignoring case, so a property that is both read-only and required
                        // gets a single entry.
                        var ruleProps = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
                        foreach (var p in rRestr.IsReadOnly)
                        {
                            ruleProps.Add(p);
                        }
                        foreach (var p in rRestr.IsHidden)
                        {
                            ruleProps.Add(p);
                        }
                        foreach (var p in rRestr.IsRequired)
                        {
                            ruleProps.Add(p);
                        }

                        // Order takes the current count, so the definitions in a section are
                        // numbered 0, 1, 2 and so on, in the order the map is enumerated. Each
                        // definition targets only its own extension rule.
                        var pDef = new AttributePolicyDefinition()
                        {
                            Id = Guid.NewGuid(),
                            Order = pSect.AttributePolicyDefinition.Count, 
                            AllAdminUnits = true,
                            AdminUnit = new List<string>(),
                            AllWebQueries = true,
                            WebQueries = new List<Guid>(),
                            IsDisabled = false,
                            AllActions = false,
                            Actions = new List<Guid> { k.Key },
                            AttributesInfo = new List<AttributePolicyInfo>()
                        };
                        // Example: IsReadOnly {mail} and IsRequired {mail, title} give two
                        // entries: mail, which is read-only and required, and title, which is
                        // required only.
                        foreach ( var p in ruleProps)
                        {
                            pDef.AttributesInfo.Add(new AttributePolicyInfo()
                            {
                                PropertyId = p,
                                PolicyDetails = new AttributePolicyDetails()
                                {
                                    IsRequired = rRestr.IsRequired.Contains(p),
                                    IsReadOnly = rRestr.IsReadOnly.Contains(p),
                                    IsHidden = rRestr.IsHidden.Contains(p),
                                }
                            });
                        }
                        pSect.AttributePolicyDefinition.Add(pDef);
                    }
                    a.AttributePolies.Add(pSect);
                    // The holder is saved once per role definition that had tagged
                    // extension-register rules.
                    SaveAttributePolicyInfo(a);
                }
            }

            // build new Scopes 
            var roleDefinitions = new List<RoleDefinition>();
            // Second pass. The rules are classified again in the same order, and each definition's
            // old rule lists are replaced by attribute security definitions.
            foreach (var rDef in wRole.RoleDefinition)
            {
                var formEnabledRules = new HashSet<Guid>();
                var ruleRules = new HashSet<Guid>();
                var extRegRules = new HashSet<Guid>();
                var dashboardRules = new HashSet<Guid>();
                foreach (var r in rDef.Scope.AvailableWebRules)
                {
                    var rId = r.RuleId;
                    var rule = wRules.Find(z => z.RuleId == rId);
                    if (rule != null)
                    {
                        if (rule.WebFormDefinition != null && rule.WebFormDefinition.Flags == RulesFlagsEnum.HasCustomForm)
                        {
                            formEnabledRules.Add(rId);
                        }
                        else if (SharedGuids.IsDashboardRule(rule))
                        {
                            dashboardRules.Add(rId);
                        }
                        else if (rule.Type != RuleTypeHandleEnum.ExtensionRegister)
                        {
                            ruleRules.Add(rId);
                        }
                        else
                        {
                            extRegRules.Add(rId);
                        }
                    }
                }
                var attributeSecurityDefinition = new List<AttributePolicyDefinition>();
                // Dashboard rules become one definition, limited to the "Dashboards" admin unit,
                // that lists them as web queries and allows all actions.
                if ( dashboardRules.Count > 0)
                {
                    var dPol = new AttributePolicyDefinition()
                    {
                        Id = Guid.NewGuid(),
                        AllAdminUnits = false,
                        AdminUnit = new List<string> { "Dashboards" },
                        AllWebQueries = false,
                        WebQueries = dashboardRules.ToList(),
                        AllActions = true,
                        Actions = new List<Guid>(),
                    };
                    attributeSecurityDefinition.Add(dPol);
                }
                // Example: ordinary rules R1 and R2 have default actions {E1, E3} and {E2}, and
                // the extension rules are {E1, E4}. The result lists R1 and R2 as web queries and
                // allows only E1 as an action.
                if (extRegRules.Count > 0 && ruleRules.Count > 0)
                {
                    var defActiveRules = new HashSet<Guid>();
                    foreach (var r in ruleRules)
                    {
                        // Indexes the helper's map directly with every ordinary rule id. Null or
                        // empty results add no actions.
                        var defActions = RuletoDefaultActions.WebRulestoActions[r];
                        if (defActions != null && defActions.Count > 0)
                        {
                            foreach (var a in defActions)
                            {
                                defActiveRules.Add(a);
                            }
                        }
                    }
                    // create new attr security policy for ext rules (with 'isActive'='true' restrire available actions
                    var aPolicyActions = new List<Guid>();
                    foreach ( var r in extRegRules )
                    {
                        if(defActiveRules.Contains(r))
                        {
                            aPolicyActions.Add(r);
                        }
                    }
                    var sPol = new AttributePolicyDefinition()
                    {
                        Id = Guid.NewGuid(),
                        AllAdminUnits = true,
                        AdminUnit = new List<string>(),
                        AllWebQueries = false,
                        WebQueries = ruleRules.ToList(),
                        AllActions = false,
                        Actions = aPolicyActions
                    };
                    attributeSecurityDefinition.Add(sPol);

                } else if ( ruleRules.Count > 0 && extRegRules.Count == 0)
                {
                    // A definition with only ordinary rules allows those extension-register rules,
                    // gathered from other definitions in the first pass, that appear among its
                    // ordinary rules' default actions.
                    if (dashboardRuleIds.Count > 0)
                    {
                        var defActiveRules = new HashSet<Guid>();
                        foreach (var r in ruleRules)
                        {
                            var defActions = RuletoDefaultActions.WebRulestoActions[r];
                            if (defActions != null && defActions.Count > 0)
                            {
                                foreach (var a in defActions)
                                {
                                    defActiveRules.Add(a);
                                }
                            }
                        }
                        // create new attr security policy for ext rules (with 'isActive'='true' restrire available actions
                        var aPolicyActions = new List<Guid>();
                        foreach (var r in dashboardRuleIds)
                        {
                            if (defActiveRules.Contains(r))
                            {
                                aPolicyActions.Add(r);
                            }
                        }
                        var sPol = new AttributePolicyDefinition()
                        {
                            Id = Guid.NewGuid(),
                            AllAdminUnits = true,
                            AdminUnit = new List<string>(),
                            AllWebQueries = false,
                            WebQueries = ruleRules.ToList(),
                            AllActions = false,
                            Actions = aPolicyActions
                        };
                        attributeSecurityDefinition.Add(sPol);
                    }
                    else
                    {
                        // With no gathered ids, the ordinary rules are kept as web queries and no
                        // actions are allowed.
                        var sPol = new AttributePolicyDefinition()
                        {
                            Id = Guid.NewGuid(),
                            AllAdminUnits = true,
                            AdminUnit = new List<string>(),
                            AllWebQueries = false,
                            WebQueries = ruleRules.ToList(),
                            AllActions = false,
                            Actions = new List<Guid>()
                        };
                        attributeSecurityDefinition.Add(sPol);
                    }
                }
                // Definitions that produce no attribute security definitions are dropped from the
                // role. This includes those with only extension-register or custom-form rules.
                if (attributeSecurityDefinition.Count > 0)
                {
                    // The new definition keeps the name, disabled flag and trustees. Its other
                    // scope lists are left empty, so the old available-rule lists are not carried
                    // over.
                    var newRoleDef = new RoleDefinition()
                    {
                        IsDisabled = rDef.IsDisabled,
                        Name = rDef.Name,
                        TrusteesRule = rDef.TrusteesRule,
                        Scope = new ScopeDefinition()
                        {
                            DisabledPickers = new List<Guid>(),
                            AvailableRules = new List<ScopeItem>(),
                            AvailableWebRules = new List<ScopeItem>(),
                            AttributeSecurityDefinition = attributeSecurityDefinition,
                            AvailableExtensions = new List<ScopeItem>()
                        }
                    };
                    roleDefinitions.Add(newRoleDef);
                }
            }
            // The role's definitions are replaced as a whole, and only afterwards is the
            // configuration database marked with the new version.
            wRole.RoleDefinition = roleDefinitions;
            UpdateRole(wRole);
            UpgradeDbVersion(DbType.ConfigurationDb, ConfigDatabaseVersion);
        }

        /// <summary>
        /// Moves the Office 365 suspend choice out of the suspend-user rule and into the AD
        /// extension setting AD_RunOfficeSuspend. The rule then refers to that setting.
        /// </summary>
        public void DoUpgradeSuspendDefaultOptions()
        {
            GetLog().Trace("DoUpgradeSuspendDefaultOptions>>");
            try 
            {
                // Only the rule with the exact suspend-user id is handled. Copies made from it as
                // a template are not.
                var rule = GetRulesObj().Find((x) => x.RuleId == SharedGuids.SuspendUserRule) as PSQueryPolicyRule;
                if (rule != null && rule.ActionVarVals != null)
                {
                    // make sure the old values are converted to the new style ones 
                    var pTest = rule.ActionVarVals.Find((z) => z.Id == "FormSuspendOffice365");
                    var isRunOfficeSuspend = false;
                    if (pTest != null)
                    {
                        // The test is a case-insensitive substring check. Example: "$True"
                        // contains "true", so the flag is set and the value becomes a reference to
                        // the extension setting, while "$False" leaves the value unchanged and the
                        // flag false.
                        if (!String.IsNullOrWhiteSpace(pTest.Val) && pTest.Val.IndexOf("true", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            isRunOfficeSuspend = true;
                            pTest.Val = "$AD_RunOfficeSuspend";
                        }
                        // The rule is saved whenever the old setting exists, even when its value
                        // was left unchanged.
                        UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));

                        var adExt = GetExtSettings("PM.Ext.AD");
                        if (adExt != null)
                        {
                            var setting = adExt.Find(s => s.Id == "AD_RunOfficeSuspend");

                            // The extension setting is written with "($True)" or "($False)". An
                            // existing entry is overwritten, and a missing one is appended.
                            var val = isRunOfficeSuspend ? "($True)" : "($False)";
                            if (setting != null)
                            {
                                setting.Val = val;
                            }
                            else
                            {
                                adExt.Add(new ExtSetVal { Id = "AD_RunOfficeSuspend", Val = val });
                            }
                        }
                        SaveExtSettings("PM.Ext.AD", adExt);
                    }
                }
            }
            catch (Exception _e)
            {
                // Any exception is logged and swallowed so the caller continues with the next
                // step. The rule update may already be saved at that point.
                GetLog().Trace(_e, "DoUpgradeSuspendDefaultOptions");
            }
            GetLog().Trace("DoUpgradeSuspendDefaultOptions<<");
        }

        /// <summary>
        /// Adds the State column to the Teams Office 365 web query, but only where its property
        /// list still holds the earlier default value.
        /// </summary>
        public void DoUpgradeTeamsWebQuery()
        {
            GetLog().Trace("DoUpgradeTeamsWebQuery>>");
            var rulesFilter = new Guid[] { SharedGuids.TeamsO365Rule };
            foreach (var iRule in GetRulesObj())
            {
                var rule = iRule as PSQueryPolicyRule;
                // Only the rule with this exact id is upgraded. Copies made from it as a template
                // are not matched here.
                if (rule != null && rulesFilter.Contains(rule.RuleId))
                {
                    GetLog().Trace("Rule O365 to upgrade: {0}", rule.RuleId);
                    foreach (var ruleSetting in rule.QueryVarVals)
                    {
                        if (ruleSetting.Id == "FormPropertiesToDisplay")
                        {
                            GetLog().Trace("'FormPropertiesToDisplay' setting found");
                            // The value must match the earlier default exactly. A customized list
                            // is left unchanged, and running the method again finds no match, so
                            // nothing is written twice.
                            if (ruleSetting.Val == "DisplayName~Name,Description,Visibility~Privacy")
                            {
                                GetLog().Trace("Setting value 'DisplayName~Name,Description,Visibility~Privacy' to upgrade found");
                                ruleSetting.Val = "DisplayName~Name,Description,Visibility~Privacy,State";
                                GetLog().Trace("Setting value is upgraded to 'DisplayName~Name,Description,Visibility~Privacy,State'");
                                UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
                            }
                            // Only the first FormPropertiesToDisplay entry is examined, whether or
                            // not it was upgraded.
                            break;
                        }
                    }
                }
            }
            GetLog().Trace("DoUpgradeTeamsWebQuery<<");
        }

        /// <summary>
        /// Adds the per-license details and license plan options, both enabled, to the AD users
        /// with Office 365 licenses query and its template copies.
        /// </summary>
        public void DoUpgradeADUsersWithO365License()
        {
            GetLog().Trace("DoUpgradeADUsersWithO365License>>");

            // OfType drops matching rules that are not PSQueryPolicyRule instead of failing on
            // them.
            foreach (var query in GetRulesObj().Where(x => x.RuleId == SharedGuids.ADUsersWithO365LicensesRule || x.SourceTemplateRuleId == SharedGuids.ADUsersWithO365LicensesRule)
                .OfType<PSQueryPolicyRule>())
            {
                GetLog().Trace("Rule O365 to upgrade: {0}", query.RuleId);

                var ruleIsChanged = false;

                // Setting ids are compared ignoring case. A setting that already exists keeps its
                // value, even when it is off, so running the method again changes nothing.
                if (!query.QueryVarVals.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, "FormShowPerLicenseDetails")))
                {
                    query.QueryVarVals.Add(new ExtSetVal { Id = "FormShowPerLicenseDetails", Val = "$True" });
                    ruleIsChanged = true;
                }

                if (!query.QueryVarVals.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, "FormShowLicensePlan")))
                {
                    query.QueryVarVals.Add(new ExtSetVal { Id = "FormShowLicensePlan", Val = "$True" });
                    ruleIsChanged = true;
                }

                // The rule is written back only when at least one setting was added.
                if (ruleIsChanged)
                {
                    UpdateRule(query.RuleId.ToString(), query.ToXml(false));
                }
            }

            GetLog().Trace("DoUpgradeADUsersWithO365License<<");
        }

        /// <summary>
        /// Enables the shared-mailbox exclusion filter on the four license enforce and validate
        /// queries and on their template copies. The pattern is the same as in
        /// DoUpgradeADUsersWithO365License.
        /// </summary>
        public void DoUpgradeExcludeSharedMbxO365License()
        {
            GetLog().Trace("DoUpgradeExcludeSharedMbxO365License>>");
            var rulesFilter = new Guid[]
            {
                SharedGuids.ADGroupsEnforceLicensesRule,
                SharedGuids.ADGroupsValidateLicensesRule,
                SharedGuids.ADUsersEnforceLicensesRule,
                SharedGuids.ADUsersValidateLicensesRule
            };

            foreach (var query in GetRulesObj().Where(x => rulesFilter.Contains(x.RuleId) || rulesFilter.Contains(x.SourceTemplateRuleId)).OfType<PSQueryPolicyRule>())
            {
                GetLog().Trace("Rule to upgrade: {0}", query.RuleId);
                var ruleIsChanged = false;

                // A setting that is already present keeps its value, whatever it is.
                if (!query.QueryVarVals.Any(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, "FormFilterExcludeSharedMbx")))
                {
                    query.QueryVarVals.Add(new ExtSetVal { Id = "FormFilterExcludeSharedMbx", Val = "$True" });
                    ruleIsChanged = true;
                }

                if (ruleIsChanged)
                {
                    UpdateRule(query.RuleId.ToString(), query.ToXml(false));
                }
            }

            GetLog().Trace("DoUpgradeExcludeSharedMbxO365License<<");
        }

        /// <summary>
        /// Replaces the value of an extension setting only when both its id and its current value
        /// match. Example: with oldVal "A" and newVal "A,B", a setting with the given id and value
        /// "A" becomes "A,B", while a value "A,C" stays unchanged.
        /// </summary>
        private void TryUpgradeExtSetVal(ExtSetVal extSetVal, string extSetId, string oldVal, string newVal)
        {
            // The id test uses ordinal, case-sensitive string equality, unlike the
            // case-insensitive id checks above.
            if (extSetVal.Id == extSetId)
            {
                GetLog().Trace("[TryUpgradeExtSetVal] [1] '{0}' setting found, Val: '{1}', oldVal: '{2}'", extSetId, extSetVal.Val ?? "null", oldVal ?? "null");
                // Both values may be null, and a null oldVal matches only a setting whose value is
                // null. The log line prints "null" for such values.
                if (extSetVal.Val == oldVal)
                {
                    GetLog().Trace("[TryUpgradeExtSetVal] [2] Setting value '{0}' to upgrade found", oldVal);
                    extSetVal.Val = newVal;
                    GetLog().Trace("[TryUpgradeExtSetVal] [3] Setting value is upgraded to '{0}'", newVal);
                }
            }
        }
    }
}
