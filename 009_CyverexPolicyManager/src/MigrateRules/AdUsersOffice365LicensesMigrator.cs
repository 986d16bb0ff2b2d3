/*
 * Builds the migration plan that moves a legacy AD-users Office 365 licenses rule to the new
 * rule's variables, and adds two variables the old rule never had. InitMigrators fills the
 * inherited variableMigrators map, which says how each old variable is renamed and converted.
 * InternalMigrate lets the base class run that map first. Only if the base step succeeds does it
 * derive FormOnlyLicensedUsers and FormMs365Filter. Both are read from the old
 * "Office365FormFilter" value, and the new rule's QueryVarVals list is changed in place.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class AdUsersOffice365LicensesMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// Each of these three constants holds its own identifier as text through nameof, so the
        /// string is exactly the variable Id being searched for. Office365FormFilter is read from
        /// the old rule, and the other two are written into the new rule.
        /// </summary>
        private const string FormOnlyLicensedUsers = nameof(FormOnlyLicensedUsers);
        private const string Office365FormFilter = nameof(Office365FormFilter);
        private const string FormMs365Filter = nameof(FormMs365Filter);
        /// <summary>
        /// A comma-separated list passed to MigrateSelectAndSortProperties for the select variable.
        /// Each entry is a property name, and some carry a "~" followed by a text with spaces, as
        /// in "MonthlyCost~Monthly Cost".
        /// </summary>
        private const string SpecificAdditionalProperties = "DisplayName~Display Name,UserPrincipalName~User Principal Name,Department,LicenseNames~Licenses,ServicePlanNames~Assigned apps,DisabledServicePlanNames~Disabled apps,MonthlyCost~Monthly Cost,EstimatedYearlyCost~Estimated Yearly Cost";

        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Keys are old variable names and are matched ignoring case. Each entry gives the new
            // name and the delegate that converts the value. For example, FormCMDFilter becomes
            // FormADFilter and FormFilter becomes FormAdPostFilter. FormShowLicensePlan gets an
            // empty NewName and is handed to MigrateConditionalWarning instead of a plain copy.
            variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                ["FormScope"] = new MigrateVariableContext()
                {
                    OldName = "FormScope",
                    NewName = "FormScope",
                    OldDisplayName = "Limit AD scope to this Domain or OU",
                    MigrateVariable = MigrateVariableAsIs
                },
                ["FormCMDFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormCMDFilter",
                    NewName = "FormADFilter",
                    OldDisplayName = "Query criteria",
                    MigrateVariable = MigrateVariableAsIs
                },
                ["FormFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormFilter",
                    NewName = "FormAdPostFilter",
                    OldDisplayName = "Filter",
                    MigrateVariable = MigrateVariableAsIs
                },
                [Office365FormFilter] = new MigrateVariableContext()
                {
                    OldName = Office365FormFilter,
                    NewName = "FormMs365PostFilter",
                    OldDisplayName = "Office 365 Filter",
                    MigrateVariable = Migrate365PostFilterExtractIsLicense
                },
                ["FormSelectProperties"] = new MigrateVariableContext()
                {
                    OldName = "FormSelectProperties",
                    NewName = "FormSelectProperties",
                    OldDisplayName = "Additional Properties to Display",
                    MigrateVariable = (migrateContext, migrateVariableContext, oldVal, newVariables) => {
                        // Only the select-properties migration receives
                        // SpecificAdditionalProperties. The sort migration below passes null for
                        // both extra arguments.
                        MigrateSelectAndSortProperties(migrateContext, migrateVariableContext, oldVal, newVariables, SpecificAdditionalProperties, null);
                    }
                },
                ["FormSort"] = new MigrateVariableContext()
                {
                    OldName = "FormSort",
                    NewName = "FormSort",
                    OldDisplayName = "Sort by",
                    MigrateVariable = (migrateContext, migrateVariableContext, oldVal, newVariables) => {
                        MigrateSelectAndSortProperties(migrateContext, migrateVariableContext, oldVal, newVariables, null, null);
                    }
                },
                ["FormShowPerLicenseDetails"] = new MigrateVariableContext()
                {
                    OldName = "FormShowPerLicenseDetails",
                    NewName = "FormShowServicePlanDetails",
                    OldDisplayName = "Show per-license service plan details",
                    MigrateVariable = MigrateVariableAsIs
                },
                ["FormShowLicensePlan"] = new MigrateVariableContext()
                {
                    OldName = "FormShowLicensePlan",
                    NewName = "",
                    OldDisplayName = "Show license plan",
                    MigrateVariable = MigrateConditionalWarning
                }
            };
        }

        protected override bool InternalMigrate(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, List<string> paramsNotMigrated, List<string> errors)
        {
            // The base migration applies variableMigrators and reports success. The two derived
            // variables are added only when it returns true; otherwise nothing more is written and
            // false is returned.
            var res = base.InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors);
            if (res)
            {
                // Both helpers look up the old Office365FormFilter value, so they depend on
                // oldRule.QueryVarVals still holding it after the base step.
                MigrateFormOnlyLicensedUsers(oldRule.QueryVarVals, newRule.QueryVarVals);
                MigrateFormMs365Filter(oldRule.QueryVarVals, newRule.QueryVarVals);
                return true;
            }

            return false;
        }

        private void MigrateFormOnlyLicensedUsers(List<ExtSetVal> oldVariables, List<ExtSetVal> newVariables)
        {
            // Migrate "OnlyLicensedUsers" parameter.
            // Old script don't use parameter "FormOnlyLicensedUsers".
            // In the old script, if „Office 365 Filter” parameter contains "{$_.IsLicensed -ne \"True\"}" or "{$_.IsLicensed -eq \"True\"}" or "{$_.IsLicensed}",
            // variable "$OnlyLicensedUsers" is $True and PS parameter "FormOnlyLicensedUsers" is $True too

            var newOnlyLicensedUsers = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormOnlyLicensedUsers));

            // The variable is created when it is missing, so every branch below has a target to
            // assign. An entry that already exists is overwritten, because every branch sets Val.
            if (newOnlyLicensedUsers is null)
            {
                newVariables.Add(newOnlyLicensedUsers = new ExtSetVal()
                {
                    Id = FormOnlyLicensedUsers,
                });
            }

            var office365Filter = oldVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, Office365FormFilter));

            // A missing filter, or one that never mentions IsLicensed, gives "$True". Worked case:
            // an old value of {$_.IsLicensed -ne "True"} fails the first two tests, matches the
            // third and yields "$False". A value such as {$_.IsLicensed} matches neither pattern
            // and falls to the final default "$True".
            if (office365Filter is null || !office365Filter.Val.Contains("IsLicensed"))
            {
                // default value
                newOnlyLicensedUsers.Val = "$True";
            }
            else if (office365Filter.Val.Contains("{$_.IsLicensed -eq \"$True\"}"))
            {
                newOnlyLicensedUsers.Val = "$True";
            }
            else if (office365Filter.Val.Contains("{$_.IsLicensed -ne \"True\"}"))
            {
                newOnlyLicensedUsers.Val = "$False";
            }
            else
            {
                // default value
                newOnlyLicensedUsers.Val = "$True";
            }
        }

        private void MigrateFormMs365Filter(List<ExtSetVal> oldVariables, List<ExtSetVal> newVariables)
        {
            // Remove ms365 post filter in some cases
            // Because old script don't contain filter "$_.IsLicensed -eq \"$True\""
            // There is some null reference exception in new script when ms365 filter is enable

            var newMs365Filter = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormMs365Filter));

            // Created when missing so a value can be assigned below. A newly added entry keeps
            // ExtSetVal's default Val unless the condition below matches.
            if (newMs365Filter is null)
            {
                newVariables.Add(newMs365Filter = new ExtSetVal()
                {
                    Id = FormMs365Filter,
                });
            }

            var office365Filter = oldVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, Office365FormFilter));

            // string.Equals here is an exact, case-sensitive ordinal match on the whole old value.
            // Any other filter text leaves newMs365Filter.Val unchanged.
            if (office365Filter is not null && office365Filter.Val.Equals("{$_.DisplayName -like \"*\"}"))
            {
                newMs365Filter.Val = "($null)";
            }
        }
    }
}
