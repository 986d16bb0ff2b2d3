/*
 * Converts a saved query rule about team members into the newer rule form by filling in the
 * RuleMigratorBase hooks. PreSetQueryVariablesOnNewRule forces two fixed variables onto the new
 * rule. InitMigrators registers a table that pairs each old variable name with a new name, a
 * display name and a handler. Plain settings go through MigrateVariableAsIs. The two property-list
 * settings go to handlers here that accept one exact old value each; any other value is traced and
 * a NotMigratedParamException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class MicrosoftTeamsMembersMigrator : RuleMigratorBase
    {
        /// <summary>
        /// Sets FormMembershipType to DirectlyAssigned and FormGroupType to Teams, overwriting any
        /// value already present. The lookup ignores case, so an existing 'formgrouptype' entry is
        /// reused under its own Id rather than duplicated.
        /// </summary>
        protected override void PreSetQueryVariablesOnNewRule(MigrateContext migrateContext, List<ExtSetVal> newVariables)
        {
            // set empty variable migration values
            string varName = "FormMembershipType";
            string varVal = "DirectlyAssigned";
            {
                // The lambda captures varName, which is reassigned below, but FirstOrDefault runs
                // at once, so this lookup still sees 'FormMembershipType'. The braces scope newVar
                // so the second block can declare its own.
                var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));
                if (newVar == null)
                {
                    newVar = new ExtSetVal {Id = varName};
                    newVariables.Add(newVar);
                }

                newVar.Val = varVal;
            }

            varName = "FormGroupType";
            varVal = "Teams";
            {
                var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));
                if (newVar == null)
                {
                    newVar = new ExtSetVal {Id = varName};
                    newVariables.Add(newVar);
                }

                newVar.Val = varVal;
            }
        }

        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Keys are old variable names, matched without regard to case. FormCMDFilter moves
            // unchanged to FormQueryFilter. FormSelectPropertiesOutput lists FormSelectProperties
            // as NewName, but its handler writes FormSelectPropertiesMembers instead.
            this.variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                ["FormSelectProperties"] = new MigrateVariableContext
                {
                    OldName = "FormSelectProperties",
                    NewName = "FormSelectProperties",
                    OldDisplayName = "Properties to display",
                    MigrateVariable = MigrateToDisplayPropertiesGroup
                },
                ["FormSelectPropertiesOutput"] = new MigrateVariableContext
                {
                    OldName = "FormSelectPropertiesOutput",
                    NewName = "FormSelectProperties",
                    OldDisplayName = "User properties to display",
                    MigrateVariable = MigrateToDisplayPropertiesUser
                },
                ["FormCMDFilter"] = new MigrateVariableContext
                {
                    OldName = "FormCMDFilter",
                    NewName = "FormQueryFilter",
                    OldDisplayName = "Query criteria",
                    MigrateVariable = MigrateVariableAsIs
                },
                ["FormFilter"] = new MigrateVariableContext
                {
                    OldName = "FormFilter",
                    NewName = "FormFilter",
                    OldDisplayName = "Post-query filter",
                    MigrateVariable = MigrateVariableAsIs
                },
                ["FormMaxResults"] = new MigrateVariableContext
                {
                    OldName = "FormMaxResults",
                    NewName = "FormMaxResults",
                    OldDisplayName = "Limit result set",
                    MigrateVariable = MigrateVariableAsIs
                },
                ["FormInitializationScript"] = new MigrateVariableContext
                {
                    OldName = "FormInitializationScript",
                    NewName = "FormInitializationScript",
                    OldDisplayName = "Initialization script",
                    MigrateVariable = MigrateVariableAsIs
                }
            };
        }

        /// <summary>
        /// Creates FormSelectProperties if it is absent and replaces any value it had. Only the
        /// exact, case-sensitive string 'Team Name,Team ID' is recognised; 'Team ID,Team Name' or a
        /// null old variable takes the exception branch.
        /// </summary>
        private void MigrateToDisplayPropertiesGroup(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [0]");

            var varName = "FormSelectProperties";
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));
            if (newVar == null)
            {
                newVar = new ExtSetVal {Id = varName};
                newVariables.Add(newVar);

                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [1] new varName: {0}", varName);
            }

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [2] varName: {0}, newVar.Val: {1}", varName, newVar.Val ?? "null");

            var oldVarName = oldVar?.Id;
            var oldVarVal = oldVar?.Val;

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [3] oldVarName: {0}, oldVarVal: {1}", oldVarName, oldVarVal ?? "null");

            // Each caption gains a property name joined by '~', so 'Team Name' becomes
            // 'DisplayName~Team Name'.
            if (oldVarVal == "Team Name,Team ID")
            {
                newVar.Val = "DisplayName~Team Name,Id~Team ID";

                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [4] newVar.Val: {0}", newVar.Val ?? "null");
            }
            else
            {
                // This message goes only to the trace log; the exception itself carries an empty
                // string.
                var msg = $"'Properties to display' setting value '{oldVarVal}' need to be manually mapped.";
                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [5] Error: {0}", msg);

                throw new NotMigratedParamException(string.Empty);
            }

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesGroup] [1000]");
        }

        /// <summary>
        /// Always targets FormSelectPropertiesMembers, whatever NewName says. The accepted old
        /// string already prefixes three entries, and the new value prefixes the other four. For
        /// example, 'Is Guest' becomes 'IsGuest~Is Guest' and 'Sign-in Status' becomes
        /// 'AccountState~Sign-in Status'.
        /// </summary>
        private void MigrateToDisplayPropertiesUser(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [0]");

            var varName = "FormSelectPropertiesMembers";
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));
            if (newVar == null)
            {
                newVar = new ExtSetVal { Id = varName };
                newVariables.Add(newVar);

                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [1] new varName: {0}", varName);
            }

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [2] varName: {0}, newVar.Val: {1}", varName, newVar.Val ?? "null");

            var oldVarName = oldVar?.Id;
            var oldVarVal = oldVar?.Val;

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [3] oldVarName: {0}, oldVarVal: {1}", oldVarName, oldVarVal ?? "null");

            if (oldVarVal == "Id~User Id,DisplayName~User Name,UserPrincipalName~User Principal Name,Is Guest,Is Team Owner,Sign-in Status,Sync Status")
            {
                // Unlike the group handler, this one appends. An existing 'Mail~Email' becomes
                // 'Mail~Email,Id~User Id,...', while a blank or whitespace value is simply
                // replaced.
                if (!string.IsNullOrWhiteSpace(newVar.Val)) 
                    newVar.Val = $"{newVar.Val},{"Id~User Id,DisplayName~User Name,UserPrincipalName~User Principal Name,IsGuest~Is Guest,IsOwner~Is Team Owner,AccountState~Sign-in Status,SyncStatus~Sync Status"}";
                else
                    newVar.Val = "Id~User Id,DisplayName~User Name,UserPrincipalName~User Principal Name,IsGuest~Is Guest,IsOwner~Is Team Owner,AccountState~Sign-in Status,SyncStatus~Sync Status";

                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [4] newVar.Val: {0}", newVar.Val ?? "null");
            }
            else
            {
                // As in the group handler, the unmatched text is traced, and only an empty-message
                // exception leaves the method.
                var msg = $"'User properties to display' setting value '{oldVarVal}' need to be manually mapped.";
                PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [5] Error: {0}", msg);

                throw new NotMigratedParamException(string.Empty);
            }

            PolicyManagerWindowsService.GetLog().Trace("[MigrateToDisplayPropertiesUser] [1000]");
        }
    }

    /// <summary>
    /// Signals that an old setting has no automatic mapping. The display-property handlers shown
    /// here throw it when the old value differs from their single known string.
    /// </summary>
    internal class NotMigratedParamException : Exception
    {
        public NotMigratedParamException(string errorDetails)
            : base(errorDetails)
        {
        }
    }
}
