/*
 * Converts one Office 365 license rule from its old variable layout to the new one. InitMigrators
 * fills variableMigrators with one entry per old variable name, matched without regard to case,
 * and each entry gives the new variable name, the old display name and, for all but one entry, a
 * converter delegate. InternalMigrate runs the base migration first. Only when that succeeds does
 * it set FormOnlyLicensedUsers on the new rule, working it out from the text of the old rule's
 * FormFilter variable rather than from anything already written to the new rule.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Providers.Office365;
using System;
using System.Collections.Generic;
using System.Linq;
using static Cyverex.PolicyManager.MigrateRules.RuleMigratorBase;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// Specific license rule migrator, used when the old and the new version of the rule have a different structure.
    /// </summary>
    internal sealed class Office365UsersLicensePlanChangeCostModelingPlanOptionsUserMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// Old form variable for "Only Licensed Users" input/search parameter
        /// </summary>
        private const string FormOnlyLicensedUsers = "FormOnlyLicensedUsers";
        /// <summary>
        /// Old form variable for "Filters" input/query parameter
        /// </summary>
        private const string FormFilter = "FormFilter";

        /// <summary>
        /// Specific value for <see cref="MigratorHelpers.FormSelectProperties"/> variable on the new rule
        /// </summary>
        private const string SpecificAdditionalProperties = "DisplayName~Display Name,UserPrincipalName~User Principal Name,Department,LicenseNames~Licenses,ServicePlanNames~Assigned apps,DisabledServicePlanNames~Disabled apps," +
                                                        "MonthlyCost~Monthly Cost,EstimatedYearlyCost~Estimated Yearly Cost";
        /// <summary>
        /// Properties removed from the select and sort variables on the new rule
        /// </summary>
        private const string SpecificPropertiesToRemove = "PasswordNeverExpires,IsLicensed,LicenseReconciliationNeeded,BlockCredential,UserType";

        /// <inheritdoc/>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Seven entries feed the one new FormCMDFilter. The six per-field filters differ only
            // in the attribute name handed to MigrateMsolStartsWithFilter; for example,
            // FormCityFilter passes "city". Select gets both the added and the removed property
            // lists. Sort gets null for the additions but the same removal list, so the removed
            // columns drop out of both. FormMaxResults carries names only and has no converter.
            variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                // CMD filters
                {"FormEnabledFilter", new MigrateVariableContext { OldName = "FormEnabledFilter",
                    NewName = "FormUserState", OldDisplayName = "Account status", MigrateVariable = MigratorHelpers.MigrateFormEnabledFilter } },
                {"SelectedLicenseOptions", new MigrateVariableContext { OldName = "SelectedLicenseOptions",
                    NewName = "FormLicenseFilter", OldDisplayName = "Current License", MigrateVariable = MigrateLicenseAction } },
                {"FormCMDFilter", new MigrateVariableContext { OldName = "FormCMDFilter",
                    NewName = "FormCMDFilter", OldDisplayName = "Display Name/Email starts with", MigrateVariable = MigratorHelpers.MigrateMsolFormCMDFilter } },
                {"FormTitleFilter", new MigrateVariableContext { OldName = "FormTitleFilter",
                    NewName = "FormCMDFilter", OldDisplayName = "Filter by Title",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("jobTitle", mc, mvc, ov, nvs); } } },
                {"FormDepartmentFilter", new MigrateVariableContext { OldName = "FormDepartmentFilter",
                    NewName = "FormCMDFilter", OldDisplayName = "Filter by Department",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("department", mc, mvc, ov, nvs); } } },
                {"FormCityFilter", new MigrateVariableContext { OldName = "FormCityFilter",
                    NewName = "FormCMDFilter", OldDisplayName = "Filter by City",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("city", mc, mvc, ov, nvs); } } },
                {"FormStateFilter", new MigrateVariableContext { OldName = "FormStateFilter",
                    NewName = "FormCMDFilter", OldDisplayName = "Filter by State",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("state", mc, mvc, ov, nvs); } } },
                {"FormCountryFilter", new MigrateVariableContext { OldName = "FormCountryFilter",
                    NewName = "FormCMDFilter", OldDisplayName = "Filter by Country",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("country", mc, mvc, ov, nvs); } } },
                {"FormUsageLocationFilter", new MigrateVariableContext { OldName = "FormUsageLocationFilter",
                    NewName = "FormCMDFilter", OldDisplayName = "Filter by Usage Location",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("usageLocation", mc, mvc, ov, nvs); } } },
                {FormFilter, new MigrateVariableContext { OldName = FormFilter, NewName = "FormPostFilter", OldDisplayName = "Filter", MigrateVariable = Migrate365PostFilterExtractIsLicense } },
                {"FormSelectProperties", new MigrateVariableContext { OldName = "FormSelectProperties",
                    NewName = "FormSelectProperties", OldDisplayName = "Additional Properties to Display",
                    MigrateVariable = (mc, mvc, ov, nv) => { MigrateSelectAndSortProperties(mc, mvc, ov, nv, SpecificAdditionalProperties, SpecificPropertiesToRemove); } } },
                {"FormSort", new MigrateVariableContext { OldName = "FormSort",
                    NewName = "FormSort", OldDisplayName = "Sort by",
                    MigrateVariable = (mc, mvc, ov, nv) => { MigrateSelectAndSortProperties(mc, mvc, ov, nv, null, SpecificPropertiesToRemove); } } },
                {"FormMaxResults", new MigrateVariableContext { OldName = "FormMaxResults", NewName = "FormMaxResults", OldDisplayName = "Maximum number of users" } },
            };
        }

        /// <inheritdoc/>
        protected override bool InternalMigrate(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, List<string> paramsNotMigrated, List<string> errors)
        {
            // The extra step depends on the base result: when it returns false, nothing more is
            // written and false is passed straight back.
            if (base.InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors))
            {
                // newRule is passed by ref and the base call may have replaced it, so its
                // QueryVarVals is read only after that call returns.
                MigrateFormOnlyLicensedUsers(oldRule.QueryVarVals, newRule.QueryVarVals);
                // A true result means both the base variables and FormOnlyLicensedUsers have been
                // written to the new rule.
                return true;
            }
            // On failure, no FormOnlyLicensedUsers variable is added or changed.
            return false;
        }

        /// <summary>
        /// Migrate value for the <see cref="FormOnlyLicensedUsers"/> variable
        /// </summary> 
        /// <param name="oldVariables">Value for the old rule's variable collection</param>
        /// <param name="newVariables">Value for the new rule's variable collection</param>
        private void MigrateFormOnlyLicensedUsers(List<ExtSetVal> oldVariables, List<ExtSetVal> newVariables)
        {
            // Find-or-add: an existing variable whose Id matches, ignoring case, is reused and its
            // value overwritten below. Otherwise a new one is appended to the new rule's list.
            ExtSetVal newVariable = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormOnlyLicensedUsers));
            if (newVariable == null)
                newVariables.Add(newVariable = new ExtSetVal { Id = FormOnlyLicensedUsers });

            // The licensed-users choice is recovered from the old free-text FormFilter. Its Id is
            // matched ignoring case, but the Contains checks on its value are ordinal and
            // case-sensitive, so only the exact spellings below are recognised.
            ExtSetVal oldVariable = oldVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormFilter));
            // A FormFilter that never mentions IsLicensed carries no licensed-users choice and
            // falls through to the else branch.
            if (oldVariable != null && oldVariable.Val.Contains("IsLicensed"))
            {
                // Example: an old filter containing {$_.IsLicensed -eq "$True"} yields $True, and
                // one containing the -ne form checked next yields $False. An IsLicensed clause
                // written any other way, even with different spacing or casing, gets the literal
                // ($null).
                if (oldVariable.Val.Contains("{$_.IsLicensed -eq \"$True\"}"))
                    newVariable.Val = "$True";
                else if (oldVariable.Val.Contains("{$_.IsLicensed -ne \"True\"}"))
                    newVariable.Val = "$False";
                else
                    newVariable.Val = "($null)";
            }
            else
            {
                // This branch also runs when the old rule has no FormFilter at all, so every path
                // through this method leaves Val set to one of the three literals.
                newVariable.Val = $"($null)";
            }
        }
    }
}
