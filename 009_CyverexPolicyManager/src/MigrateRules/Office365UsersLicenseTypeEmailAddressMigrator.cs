/*
 * Moves an Office 365 license rule from its old variable layout to the new one. InitMigrators maps
 * each old variable name, ignoring case, to a new name, the old display name and, in most cases, a
 * converter delegate; the old FormQueryCMDFilter is sent to FormCMDFilter through
 * MigrateMsolFormQueryCMDFilter. Once the base migration succeeds, InternalMigrate derives two
 * more new variables from the old rule's text: FormUserMailboxType from FormQueryCMDFilter, and
 * FormOnlyLicensedUsers from FormFilter. Both helpers find or add their target variable and then
 * overwrite its value from the old rule alone, so running them again gives the same result.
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
    internal sealed class Office365UsersLicenseTypeEmailAddressMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// Old form variable for "Query Criteria"
        /// </summary>
        private const string FormQueryCMDFilter = "FormQueryCMDFilter";
        /// <summary>
        /// Old form variable for "Only [x] Mailboxes"
        /// </summary>
        private const string FormUserMailboxType = "FormUserMailboxType";
        /// <summary>
        /// Old form variable for "Filter"
        /// </summary>
        private const string FormFilter = "FormFilter";
        /// <summary>
        /// Old form variable for "Only Licensed Users" input/search parameter
        /// </summary>
        private const string FormOnlyLicensedUsers = "FormOnlyLicensedUsers";

        /// <summary>
        /// Specific value for <see cref="MigratorHelpers.FormSelectProperties"/> variable on the new rule
        /// </summary>
        private const string SpecificAdditionalProperties = "DisplayName~Display Name,UserPrincipalName~User Principal Name,Department,LicenseNames~Licenses,ServicePlanNames~Assigned apps,DisabledServicePlanNames~Disabled apps," +
                                                        "MonthlyCost~Monthly Cost,EstimatedYearlyCost~Estimated Yearly Cost";
        /// <summary>
        /// Properties removed from the select and sort variables on the new rule
        /// </summary>
        private const string SpecificPropertiesToRemove = "RecipientTypeDetails,SKUAssigned,LicenseType";

        /// <inheritdoc/>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Eight entries feed the one new FormCMDFilter: the query criteria, the name/email
            // filter, and six per-field starts-with filters that differ only in the attribute name
            // they pass, such as "usageLocation". RecipientTypeDetails, SKUAssigned and
            // LicenseType are removed from both select and sort, while only select receives the
            // added property list. FormMaxResults has no converter.
            variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                // CMD filters
                {FormQueryCMDFilter, new MigrateVariableContext { OldName = FormQueryCMDFilter, NewName = "FormCMDFilter",
                    OldDisplayName = "Query Criteria", MigrateVariable = MigrateMsolFormQueryCMDFilter } },
                {"FormEnabledFilter", new MigrateVariableContext { OldName = "FormEnabledFilter", NewName = "FormUserState",
                    OldDisplayName = "Account status", MigrateVariable = MigratorHelpers.MigrateFormEnabledFilter } },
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
            // The two extra steps run only when the base migration reports success.
            if (base.InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors))
            {
                // The two calls read the old rule's variables and write different new variables,
                // so their relative order has no effect. They must come after the base call
                // because newRule is passed by ref and may have been replaced by it.
                MigrateFormQueryCMDFilter(oldRule.QueryVarVals, newRule.QueryVarVals);
                MigrateFormOnlyLicensedUsers(oldRule.QueryVarVals, newRule.QueryVarVals);
                // A true result means the base variables plus FormUserMailboxType and
                // FormOnlyLicensedUsers are all in place on the new rule.
                return true;
            }
            // On failure, neither derived variable is added to the new rule or changed.
            return false;
        }

        /// <summary>
        /// Migrate value for the <see cref="FormQueryCMDFilter"/> variable to <see cref="FormUserMailboxType"/> variable
        /// </summary> 
        /// <param name="oldVariables">Value for the old rule's variable collection</param>
        /// <param name="newVariables">Value for the new rule's variable collection</param>
        private void MigrateFormQueryCMDFilter(List<ExtSetVal> oldVariables, List<ExtSetVal> newVariables)
        {
            // Find-or-add: a FormUserMailboxType already on the new rule, matched by Id ignoring
            // case, is reused and overwritten. Otherwise a new variable is appended.
            ExtSetVal mailboxTypeVariable = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormUserMailboxType));
            if (mailboxTypeVariable == null)
                newVariables.Add(mailboxTypeVariable = new ExtSetVal { Id = FormUserMailboxType });

            // The old query criteria are found by Id without regard to case, but the content test
            // below uses ordinal, case-sensitive Contains.
            ExtSetVal formQueryCMDFilterVariable = oldVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormQueryCMDFilter));

            // Only the exact clause {RecipientTypeDetails -eq "UserMailbox"}, anywhere in the
            // criteria, selects User. For example, criteria reading {RecipientTypeDetails -eq
            // "SharedMailbox"}, the same clause with different spacing, or no FormQueryCMDFilter
            // at all, each give Any.
            if (formQueryCMDFilterVariable != null && formQueryCMDFilterVariable.Val.Contains("{RecipientTypeDetails -eq \"UserMailbox\"}"))
                mailboxTypeVariable.Val = "User";
            else
                mailboxTypeVariable.Val = "Any";
        }

        /// <summary>
        /// Migrate value for the <see cref="FormOnlyLicensedUsers"/> variable
        /// </summary> 
        /// <param name="oldVariables">Value for the old rule's variable collection</param>
        /// <param name="newVariables">Value for the new rule's variable collection</param>
        private void MigrateFormOnlyLicensedUsers(List<ExtSetVal> oldVariables, List<ExtSetVal> newVariables)
        {
            // Same find-or-add pattern as for the mailbox type: an existing FormOnlyLicensedUsers
            // is overwritten, and a missing one is appended.
            ExtSetVal newVariable = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormOnlyLicensedUsers));
            if (newVariable == null)
                newVariables.Add(newVariable = new ExtSetVal { Id = FormOnlyLicensedUsers });

            // The licensed-users choice is read from the old free-text FormFilter, the same old
            // variable that the dictionary entry also sends to FormPostFilter through its own
            // converter.
            ExtSetVal oldVariable = oldVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormFilter));
            // Without any IsLicensed text, or without a FormFilter at all, the else branch runs.
            if (oldVariable != null && oldVariable.Val.Contains("IsLicensed"))
            {
                // Example: a filter holding {$_.IsLicensed -eq "$True"} gives $True, and one
                // holding the -ne form tested next gives $False. Any other IsLicensed wording
                // falls back to the literal ($null), because the matches are exact and
                // case-sensitive.
                if (oldVariable.Val.Contains("{$_.IsLicensed -eq \"$True\"}"))
                    newVariable.Val = "$True";
                else if (oldVariable.Val.Contains("{$_.IsLicensed -ne \"True\"}"))
                    newVariable.Val = "$False";
                else
                    newVariable.Val = "($null)";
            }
            else
            {
                // Every path through this method leaves Val set to one of three literals: $True,
                // $False or ($null).
                newVariable.Val = $"($null)";
            }
        }
    }
}
