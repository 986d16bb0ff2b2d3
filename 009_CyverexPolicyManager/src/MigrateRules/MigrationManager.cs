/*
 * Moves policy rules made from one template onto a replacement template, using one PowerShell
 * session held for the life of the object. The constructor prepares that session and runs the
 * extensions' custom migration scripts in it, so later script calls can use what those scripts
 * defined. CreateNewRule builds an unsaved rule from the replacement template that keeps the old
 * rule's name, schedule and labels. MigrateParameters then moves settings across, first through a
 * static procedure looked up by the old and new template ids and then, if configured, through a
 * named script in the same session. ReplaceInPostRules repoints rules that invoke a rule by id,
 * GetReportHTML renders the results through the session, and Dispose releases the session.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Cyverex.PolicyManager.MigrateRules
{
    class MigrationManager : IDisposable
    {
        /// <summary>
        /// Source of the rule list, the database manager and the extension modules; it is set once
        /// by the constructor.
        /// </summary>
        private RuleManager _ruleManager;
        /// <summary>
        /// Shared PowerShell session used by Init, MigrateParameters and GetReportHTML; Dispose
        /// sets it to null, so those members can't be used after disposal.
        /// </summary>
        private PSGenericSession _genSession;

        public MigrationManager(RuleManager ruleManager)
        {
            _ruleManager = ruleManager;
            Init();
        }

        /// <summary>
        /// Builds the session and loads the "PM.Ext.Utils" extension into it before any extension
        /// script runs, because the scripts and later report calls depend on that session.
        /// </summary>
        void Init()
        {
            _genSession = new PSGenericSession()
            {
                DbManager = _ruleManager.DbManager,
                RuleManagerInstance = _ruleManager
            };

            // One try covers preparation and every script, so the first failure is logged and
            // skips all scripts after it. The constructor still returns normally.
            try
            {

                Common.InitSessionInfo initSessionInfo = new Common.InitSessionInfo();
                initSessionInfo.ListOfExtension = new List<string>() { "PM.Ext.Utils" };
                initSessionInfo.SessionFlags = SessionFlagsEnum.None;

                
                _genSession.PrepareSession(initSessionInfo);


                // Extensions with a null or empty script list are skipped, as are blank scripts
                // within a list.
                foreach (PmExtension extension in _ruleManager.GetModules())
                {
                    if (extension.CustomMigrationScripts != null && extension.CustomMigrationScripts.Count > 0)
                    {
                        foreach (PoShScript script in extension.CustomMigrationScripts)
                        {
                            string scriptText = script.ScriptText;
                            if (!string.IsNullOrWhiteSpace(scriptText))
                            {
                                PowerShell ps = _genSession.GetPowerShell();
                                // Commands are cleared before and after each script because every
                                // call adds to the same PowerShell instance. Otherwise each Invoke
                                // would run the earlier scripts again.
                                ps.Commands.Clear();
                                ps.AddScript(scriptText);
                                ps.Invoke();
                                ps.Commands.Clear();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "Generic PS Session");
            }

        }



        /// <summary>
        /// Returns a new rule that is not saved, and throws if no rule with newRuleTemplateId is
        /// found or if the rule found is not a PSQueryPolicyRule.
        /// </summary>
        public PSQueryPolicyRule CreateNewRule(
            PSQueryPolicyRule oldRule,
            Common.Migrate.MigrateModeEnum mode,
            Guid newRuleTemplateId)
        {

            PSQueryPolicyRule newRuleTemplate = _ruleManager.GetRulesList(true).Find(t =>
                t.RuleId == newRuleTemplateId
                ) as PSQueryPolicyRule;

            if (newRuleTemplate == null)
            {
                throw new Exception(string.Format("Rule not found: {0}", newRuleTemplateId));
            }
            // Round-trips the template through its XML form and works only on the object FromXml
            // returns from here on.
            newRuleTemplate = (PSQueryPolicyRule)PolicyRule.FromXml(newRuleTemplate.ToXml(false));

            PSQueryPolicyRule newRule = new PSQueryPolicyRule();

            newRule.RuleType = RuleTypeEnum.Normal;
            // A fresh id makes the new rule separate from both the template and the old rule.
            // Name, description, enabled flag, schedule, notification and labels come from the old
            // rule, and the query, action and form logic comes from the template.
            newRule.RuleId = Guid.NewGuid();
            newRule.Name = oldRule.Name;
            newRule.Description = oldRule.Description;
            newRule.Enabled = oldRule.Enabled;
            newRule.Schedule = oldRule.Schedule;
            newRule.Notification = oldRule.Notification;
            
            
            // The template was copied above, so the lists the new rule takes from it are its own
            // and the cached template returned by GetRulesList stays unchanged.
            newRule.ActionCommands = newRuleTemplate.ActionCommands;
            newRule.QueryCommands = newRuleTemplate.QueryCommands;
            newRule.PreCommands = newRuleTemplate.PreCommands;
            newRule.PostCommands = newRuleTemplate.PostCommands;
            newRule.RelatedRulesToRun = newRuleTemplate.RelatedRulesToRun;
            newRule.Labels = oldRule.Labels;

            // MigrateParameters reads this id to choose a procedure, so it must stay the
            // template's id.
            newRule.SourceTemplateRuleId = newRuleTemplate.RuleId;
            newRule.Type = Common.RuleTypeHandleEnum.Custom;
            newRule.EnabledInFreeWareMode = newRuleTemplate.EnabledInFreeWareMode;
            newRule.SourceExtId = "";
            newRule.Categories = newRuleTemplate.Categories;
            newRule.ReusableActions = newRuleTemplate.ReusableActions;
            newRule.PreviewColumns = newRuleTemplate.PreviewColumns;
            newRule.IdField = newRuleTemplate.IdField;

            newRule.QueryVarVals = newRuleTemplate.QueryVarVals;
            newRule.ActionVarVals = newRuleTemplate.ActionVarVals;
            newRule.OutputVarVals = newRuleTemplate.OutputVarVals;

            newRule.AdminUnitId = newRuleTemplate.AdminUnitId;
            newRule.CommandEnabledExpression = newRuleTemplate.CommandEnabledExpression;
            newRule.CommandVisibleExpression = newRuleTemplate.CommandVisibleExpression;
            
            newRule.FormId = newRuleTemplate.FormId;
            newRule.FormOverrides = newRuleTemplate.FormOverrides;
            newRule.WebFormDefinition = newRuleTemplate.WebFormDefinition;
            newRule.HelpURL = newRuleTemplate.HelpURL;

            return newRule;
             
        }

        /// <summary>
        /// Merges form ids, trailing post commands and output values from oldRule into newRule. The
        /// two list parameters are not touched by this code.
        /// </summary>
        public static void MigrateGenericRuleOutputSection
            (
            MigrateContext migrateContext,
            PSQueryPolicyRule oldRule, 
            ref PSQueryPolicyRule newRule,
            ref List<string> paramsNotMigrated,
            ref List<string> errors)
        {
            #region Migrate Form Section


            // Runs only when the old rule, the base template and the new rule all have a form id.
            // Post-command carry-over is nested inside, so it is skipped whenever any of the three
            // is blank.
            if (!string.IsNullOrWhiteSpace(oldRule.FormId) && !string.IsNullOrWhiteSpace(migrateContext.BaseFormId)
                && !string.IsNullOrWhiteSpace(newRule.FormId))
            {
                // Form ids are comma-separated lists, and empty entries from stray commas are
                // dropped.
                List<string> oldFormIds = oldRule.FormId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                List<string> baseFormIds = migrateContext.BaseFormId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                List<string> newFormIds = newRule.FormId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                HashSet<string> extraUserForms = new HashSet<string>();


                // Keeps the forms the user added to the old rule, meaning those missing from its
                // base template. Example: old "A,B,X", base "A,B" and new "C" give extras {X}, and
                // the result is "C,X".
                foreach (string s in oldFormIds)
                {
                    if (!baseFormIds.Contains(s))
                    {

                  
                        extraUserForms.Add(s);
                    }

                }

                // Extras already present in the new rule are not added twice. The original order
                // of the new rule's ids is kept, and extras follow in the order the set yields
                // them.
                foreach (string s in extraUserForms)
                {
                    if (!newFormIds.Contains(s))
                    {
                        newFormIds.Add(s);
                    }
                }
                newRule.FormId = string.Join(",", newFormIds);


                // The carry-over treats post commands by position. Any commands past the base
                // template's count are taken as the user's additions. Example: base 2 and old 5
                // append old commands 2, 3 and 4.
                if (migrateContext.OutputBaseCommands != null)
                {
                    if (newRule.PostCommands == null)
                    {
                        newRule.PostCommands = new List<CmdLetCommand>();
                    }

                    if (migrateContext.OutputBaseCommands.Count < oldRule.PostCommands.Count)
                    {
                        for (int ix = migrateContext.OutputBaseCommands.Count; ix < oldRule.PostCommands.Count; ix++)
                        {
                            newRule.PostCommands.Add(oldRule.PostCommands[ix]);
                        }
                    }

                }


            }
            #endregion

            #region Migrate Output Vars section
            if (oldRule.OutputVarVals != null)
            {

                if (newRule.OutputVarVals == null)
                {
                    newRule.OutputVarVals = new List<ExtSetVal>();
                }

                // Output values are matched by Id without regard to case. A match takes the old
                // value, and an Id with no match is added as a new entry, so ids found only in the
                // new rule keep their values.
                foreach (ExtSetVal oldVar in oldRule.OutputVarVals)
                {
                    ExtSetVal newVar = newRule.OutputVarVals.FirstOrDefault((a) => StringComparer.OrdinalIgnoreCase.Equals(a.Id, oldVar.Id));

                    if (newVar == null)
                    {
                        newVar = new ExtSetVal() { Id = oldVar.Id };
                        newRule.OutputVarVals.Add(newVar);
                    }
                    newVar.Val = oldVar.Val;
                }


            }
            #endregion

        }

        /// <summary>
        /// Returns true only when a mapped procedure ran and returned true and no errors were
        /// gathered. A pair missing from the table returns false even if the custom script
        /// succeeds.
        /// </summary>
        public bool MigrateParameters(
            Common.DeprecatedRule migConfig,
            List<PolicyRule> rulesObjects,
            PSQueryPolicyRule oldRule,
            ref PSQueryPolicyRule newRule, 
            out List<string> paramsNotMigrated, 
            out List<string> errors)
        {
            // Both out lists are created first so the caller gets empty lists, not nulls, when
            // nothing else assigns them.
            paramsNotMigrated = new List<string>();
            errors = new List<string>();
            
            bool result = false;

            List<CmdLetCommand> baseOutCommands = null;
            string baseFormId = string.Empty;

            // Looks up the old rule's own source template in the supplied rules. Its post commands
            // and form ids become the baseline that tells template content from user additions.
            PSQueryPolicyRule baseNewRuleTempalte = rulesObjects.Find(z => z.RuleId == oldRule.SourceTemplateRuleId) as PSQueryPolicyRule;
            if (baseNewRuleTempalte != null)
            {
                baseOutCommands = baseNewRuleTempalte.PostCommands;

                baseFormId = baseNewRuleTempalte.FormId;

            }


            // If the source template isn't found, OutputBaseCommands stays null and BaseFormId is
            // empty. MigrateGenericRuleOutputSection then skips its form and post-command merge.
            MigrateContext context = new MigrateContext()
            {
                RuleManager = _ruleManager,
                OutputBaseCommands = baseOutCommands,
                BaseFormId = baseFormId
            };

            try
            {
                // Guid's default format is lowercase and hyphenated, which matches the dictionary
                // keys, since the default string comparer is case-sensitive.
                string key = string.Format("{0}_{1}", oldRule.SourceTemplateRuleId, newRule.SourceTemplateRuleId);
                if (_mapRuleMigrationTable.ContainsKey(key))
                {
                    // The procedure may replace both lists through its out parameters. The lists
                    // given to the script below are the ones it leaves.
                    result = _mapRuleMigrationTable[key](context, oldRule, ref newRule, out paramsNotMigrated, out errors);
                }


                // CustomMigrationName is run as script text in the session that Init prepared, so
                // it can call functions loaded there by the extensions' migration scripts.
                if (!string.IsNullOrWhiteSpace(migConfig.CustomMigrationName))
                {
                    SessionStateProxy proxies = _genSession.GetPowerShell().Runspace.SessionStateProxy;
                    proxies.SetVariable("MigrateContext", context);
                    proxies.SetVariable("MigrationErrors", errors);
                    proxies.SetVariable("NotMigratedParams", paramsNotMigrated);
                    // Only the two lists are read back afterwards. Changes to the rules must be
                    // made on the objects these variables refer to, because reassigning $NewRule
                    // in the script has no effect on newRule.
                    proxies.SetVariable("OldRule", oldRule);
                    proxies.SetVariable("NewRule", newRule);

                    _genSession.GetPowerShell().Commands.Clear();
                    _genSession.GetPowerShell().AddScript(migConfig.CustomMigrationName).Invoke();

                    // The script may replace the lists with arrays or single values, so they are
                    // normalised back into string lists.
                    paramsNotMigrated = ToStringList(proxies.GetVariable("NotMigratedParams"));
                    errors = ToStringList(proxies.GetVariable("MigrationErrors"));
                }
            }
            catch (Exception e)
            {
                // An exception becomes one more error message, which makes the method return
                // false.
                errors.Add(e.Message);
            }

            return result && errors.Count == 0;
        }

        /// <summary>
        /// Turns a value read back from PowerShell into a string list. The PSObject wrapper is
        /// removed first, and a List&lt;string&gt; is returned as the same instance.
        /// </summary>
        private static List<string> ToStringList(object value)
        {
            PSObject psValue = value as PSObject;
            if (psValue != null)
            {
                value = psValue.BaseObject;
            }
            List<string> list = value as List<string>;
            if (list != null)
            {
                return list;
            }
            if (value == null)
            {
                return new List<string>();
            }
            // A string is checked before the IEnumerable case because a string is itself
            // enumerable. Without this check, "x" would be split into its characters.
            if (value is string)
            {
                return new List<string>() { (string)value };
            }
            System.Collections.IEnumerable items = value as System.Collections.IEnumerable;
            if (items != null)
            {
                // Null items are dropped and the rest are converted with ToString. For example,
                // the array ('a', $null, 'b') becomes ["a", "b"].
                return items.Cast<object>().Where(o => o != null).Select(o => o.ToString()).ToList();
            }
            return new List<string>() { value.ToString() };
        }

        /// <summary>
        /// Finds every rule whose related-rule commands invoke the rule sourceId and points them at
        /// replacedId. With whatIfMode set, it only reports the rules that would change.
        /// </summary>
        public void ReplaceInPostRules(Guid sourceId, Guid replacedId, out List<PSQueryPolicyRule> replacedIn, bool whatIfMode)
        {

            replacedIn = new List<PSQueryPolicyRule>();

            foreach (PSQueryPolicyRule rule in _ruleManager.GetRulesList(true))
            {
                if (rule.RelatedRulesToRun != null && rule.RelatedRulesToRun.Count > 0)
                {

                    bool updated = false;

                    foreach (CmdLetCommand cmdLet in rule.RelatedRulesToRun)
                    {

                        // A command counts when either its Command or its ExtCommandID names the
                        // business-rule invoker.
                        if (cmdLet.Command == "Invoke-CyverexPMBusinessRule"
                            ||
                            cmdLet.ExtCommandID == "Invoke-CyverexPMBusinessRule")
                        {


                            if (cmdLet.Parameters != null && cmdLet.Parameters.Count > 0)
                            {
                                foreach (CmdLetParamsInfo paramInfo in cmdLet.Parameters)
                                {
                                    if (paramInfo.ParamName == "CyverexRunRuleId")
                                    {
                                        // The value must contain the text Id="<sourceId>" in
                                        // Guid's default format. A different case or format of the
                                        // id is not found.
                                        if (!string.IsNullOrWhiteSpace(paramInfo.Value)
                                            && paramInfo.Value.IndexOf(string.Format("Id=\"{0}\"", sourceId)) != -1) //this is the rule we are searching!
                                        {
                                            if (!whatIfMode)
                                            { 
                                                updated = true;
                                                // Replace changes every occurrence of the id in the
                                                // value, not only the one inside the Id attribute.
                                                paramInfo.Value = paramInfo.Value.Replace(sourceId.ToString(), replacedId.ToString());


                                            }

                                            // A rule with several matching commands or parameters
                                            // is listed only once, matched by RuleId.
                                            if (replacedIn.Find(z => z.RuleId == rule.RuleId) == null)
                                            {
                                                replacedIn.Add(rule);
                                            }

                                        }
                                    }
                                }

                            }

                        }

                    }
                    // Saves once per rule after all its commands have been processed, and never
                    // saves in what-if mode.
                    if (updated && !whatIfMode)
                    {
                        _ruleManager.UpdateRule(rule);
                    }
                }

            }

        }

        /// <summary>
        /// Renders the report items to an HTML string through the session. The result is null if
        /// the script leaves no string in ReportContent.
        /// </summary>
        public string GetReportHTML(List<MigrateReportItem> items)
        {

            SessionStateProxy proxies = _genSession.GetPowerShell().Runspace.SessionStateProxy;
            proxies.SetVariable("ReportItems", items);
            // Column list handed to the select step as one comma-separated string. Some entries
            // carry a second part after a tilde.
            proxies.SetVariable("FormSelectProperties", "SourceRule~Source Rule,SourceRuleId~Source Rule ID,Folder,NewRule~New Rule,NewRuleId~New Rule ID,NewRuleSchedule~New Rule Schedule,UsedIn~Used In,Status~Result,Message");


            _genSession.GetPowerShell().Commands.Clear();
            // The pipeline output is joined with no separator into a global variable, which is
            // read back next. The CSS path uses a session variable named
            // ReportTemplates_Container, which this class does not set. $(get-date) is expanded
            // when the script runs.
            _genSession.GetPowerShell().AddScript(@"$global:ReportContent = [string]::Join("""", ($ReportItems | CyverexSelectObject -Property $FormSelectProperties | Utils-CreateMigrateRulesReport -Fields '*' -Header ""<title>Migration Report</title><h2>Report Creation Date: $(get-date)</h2><br/><br/>"" -CSS ""$ReportTemplates_Container\default-theme.css""))").Invoke();

            return proxies.GetVariable("ReportContent") as string;


        }

        /// <summary>
        /// Setting the field to null after disposing lets a second Dispose call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_genSession != null)
            {
                _genSession.Dispose();
                _genSession = null;
            }
        }

        /// <summary>
        /// Static table shared by all instances, keyed by "oldTemplateId_newTemplateId" in
        /// lowercase Guid form. Several old templates map to the same new template, each with its
        /// own procedure.
        /// </summary>
        private static Dictionary<string, MigrateRuleProcedure> _mapRuleMigrationTable = new Dictionary<string, MigrateRuleProcedure>()
        {
            
            { 
                //ADUsersEnforceLicense 
                "a2e35af2-060d-44f6-9291-e4fd2f9290fc_1e1941c5-0891-48d4-a779-b0fd763b6ee3" , 
                MigrationsProcedures.ADUsersEnforceLicense_NewADUsersEnforceLicense
            },

            {
                //Office365UsersEnforceLicense 
                "5318951b-8daa-4637-bd68-60b2eca2a3be_73aeb893-b832-4c54-8a36-288d00e7314c" ,
                MigrationsProcedures.Office365UsersEnforceLicense_NewM365UsersEnforceLicense
            },

            //ADGroupsEnforceLicense
            {
                "2fa9ab94-e289-40f5-ad24-4b6b39e492e5_4de243ab-3747-4559-b311-66d141bd5d37" ,
                MigrationsProcedures.ADGroupsEnforceLicense_NewADGroupsEnforceLicense
            },

            //Office365GroupsEnforceLicense
            {
                "b1d919f9-2c2c-4aae-8d9f-82a3693473b0_bfa692e4-7345-4860-bfe7-f3a5df26305c" , 
                MigrationsProcedures.Office365GroupsEnforceLicense_NewM365GroupsEnforceLicense
            },

            //Office365UsersChangeSelectedLicenseOptions
            {
                "a692370b-5216-48c0-8c12-4249669f430a_73aeb893-b832-4c54-8a36-288d00e7314c" ,
                MigrationsProcedures.Office365UsersChangeSelectedLicenseOptions_NewM365UsersEnforceLicense
            },


            //Office365UsersChangeSelectedLicenseOptionsByAdGroup
            {
                "72e9f88c-c2f5-40f8-be94-ddaa1a568ce6_4de243ab-3747-4559-b311-66d141bd5d37" ,
                MigrationsProcedures.Office365UsersChangeSelectedLicenseOptionsByAdGroup_NewADGroupsEnforceLicense
            },


            //Office365UsersLicensePlanChangeCostModeling enforce
            {
                "dd5cecd7-df32-4803-af50-cedd9aaaf4d7_73aeb893-b832-4c54-8a36-288d00e7314c" ,
                MigrationsProcedures.Office365UsersLicensePlanChangeCostModelingEnforce_NewM365UsersEnforceLicense
            },

            //Office365RevokeDisabledUsersLicenses
            {
                "f6f4b47a-6ec0-46da-a197-c9365b05722c_73aeb893-b832-4c54-8a36-288d00e7314c" ,
                MigrationsProcedures.Office365RevokeDisabledUsersLicenses_NewM365UsersEnforceLicense
            },

           //RemoteLinkedMailboxesEnforceLicense
           {
                "7c5ff065-9fdb-4b73-b934-5bd6b1037c44_87fa6af5-8950-49e1-ab00-39e01b1d94be" ,
                MigrationsProcedures.RemoteLinkedMailboxesEnforceLicense_NewRemoteLinkedMailboxesEnforceLicense

           },

            //ADUsersOffice365Licenses
            {
                "7ae023cd-62e1-444f-967a-4e30d6dcf77f_e593fafc-f9a6-4c72-af0e-7275f55be8da" ,
                MigrationsProcedures.ADUsersOffice365Licenses_ADUsersMicrosoft365Licenses
            },

            //Office365GuestsLicensesAssigned
            {
                "3882f0dc-9f5a-4d9c-b911-da87b9a2b2f1_7ee9b701-3618-4c90-8546-efa775f79b30" ,
                MigrationsProcedures.Office365GuestsLicensesAssigned_Microsoft365UsersLicenses
            },


            //Office365LicensesUser
            {
                "0f925ac0-da04-4bd4-a4a1-0604fdd95d97_7ee9b701-3618-4c90-8546-efa775f79b30" ,
                MigrationsProcedures.Office365LicensesUser_Microsoft365UsersLicenses

            },

            //Office365SharedMailboxesLicenses
            {
                "0f1b9f91-b5f7-4d78-a484-0b0bdaffe790_7ee9b701-3618-4c90-8546-efa775f79b30" ,
                MigrationsProcedures.Office365SharedMailboxesLicenses_Microsoft365UsersLicenses
            },
            //Office365UsersLicenseNotSet
            {
                "da2c92f2-94ed-4975-b37b-1eb687f3e3e0_7ee9b701-3618-4c90-8546-efa775f79b30" ,
                MigrationsProcedures.Office365UsersLicenseNotSet_Microsoft365UsersLicenses
            },
            //Office365UsersLicenseTypeEmailAddress
            {
                "aaf1d9ab-e941-4750-87fa-fd2581bb1902_7ee9b701-3618-4c90-8546-efa775f79b30" ,
                MigrationsProcedures.Office365UsersLicenseTypeEmailAddress_Microsoft365UsersLicenses
            },
            //Office365UsersLicensePlanChangeCostModelingPlanOptionsUser
            {
                "5351b644-469b-40f9-8ea4-e35640f8da52_7ee9b701-3618-4c90-8546-efa775f79b30" ,
                MigrationsProcedures.Office365UsersLicensePlanChangeCostModelingPlanOptionsUser_Microsoft365UsersLicenses
            },
            //Office365LicensesUserSettings
            {
                "ae302882-943d-4e32-a8e1-c35e733305fa_7ee9b701-3618-4c90-8546-efa775f79b30" ,
                MigrationsProcedures.Office365LicensesUserSettings_Microsoft365UsersLicenses
            },

            //Office365Users
            {
                "0814eab2-5b15-4932-aba3-45ec463e9e23_cbafce02-c3bf-40ed-81ac-f36cb93443b4" ,
                MigrationsProcedures.Office365Users_Microsoft365Users
            },

            //Office365UsersRecentlyCreated
            {
                "07ed8662-fa31-40be-9e37-0c192b9d0720_cbafce02-c3bf-40ed-81ac-f36cb93443b4" ,
                MigrationsProcedures.Office365UsersRecentlyCreated_Microsoft365Users

            },

            //Office365Guests
            {
                "ef27aadc-c335-49a5-8dcf-b887f0b709da_cbafce02-c3bf-40ed-81ac-f36cb93443b4" ,
                MigrationsProcedures.Office365Guests_Microsoft365Users
            },


            //Office365GroupMembersDistributionSecurity
            {
                "74af61c6-5208-4ebe-9494-f441cb302a64_61f91527-3d7e-4dcd-80cb-04162faa668a" ,
                MigrationsProcedures.Office365GroupMembersDistributionSecurity_Microsoft365GroupsMembers
              
            },
            //MicrosoftTeamsMembers
            {
                "1f98ffe7-bd84-4861-8824-5dd1385d22cd_61f91527-3d7e-4dcd-80cb-04162faa668a" ,
                MigrationsProcedures.MicrosoftTeamsMembers_Microsoft365GroupsMembers
            },

            //Microsoft365GroupsTeamsWithNoOwnersMembers
            {
                "ed688892-ef0e-44a7-b53c-c394cb01e3ad_61f91527-3d7e-4dcd-80cb-04162faa668a" ,
                MigrationsProcedures.Microsoft365GroupsTeamsWithNoOwnersMembers_Microsoft365GroupsMembers
            },





        };



    }

    
}
