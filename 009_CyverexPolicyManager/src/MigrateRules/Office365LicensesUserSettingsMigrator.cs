/*
 * Converts an older license-report rule into the new rule's query variables. InitMigrators builds
 * a table keyed case-insensitively by old variable name. It renames the account-status field and
 * folds the six per-attribute filters (title, department, city, state, country, usage location)
 * into the single FormCMDFilter as starts-with clauses on Graph property names. It also sends the
 * free filter to FormPostFilter. InternalMigrate runs the base migration first and, only when that
 * succeeds, writes three variables: a licensed-users switch derived from the old filter text, and
 * two service-plan display switches that are always set on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class Office365LicensesUserSettingsMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// nameof makes each constant's value equal to its own name, so FormFilter holds the string
        /// "FormFilter"; ids are matched against these case-insensitively below.
        /// </summary>
        const string FormOnlyLicensedUsers = nameof(FormOnlyLicensedUsers);
        const string FormFilter = nameof(FormFilter);
        const string FormShowServicePlanDetails = nameof(FormShowServicePlanDetails);
        const string FormShowServicePlanStatus = nameof(FormShowServicePlanStatus);
        /// <summary>
        /// Default column list written into FormSelectProperties when the old rule selected
        /// nothing. Entries are comma separated, each a property name optionally followed by ~ and
        /// display text; Department has no display text.
        /// </summary>
        const string SpecificAdditionalProperties =
                        "DisplayName~Display Name," +
                        "UserPrincipalName~User Principal Name," +
                        "Department," +
                        "LicenseNames~Licenses," +
                        "ServicePlanNames~Assigned apps," +
                        "DisabledServicePlanNames~Disabled apps," +
                        "MonthlyCost~Monthly Cost," +
                        "EstimatedYearlyCost~Estimated Yearly Cost";

        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Keys compare with OrdinalIgnoreCase, so an old variable spelled formcmdfilter still
            // finds its entry. Seven entries share NewName FormCMDFilter, so all of their results
            // land in one new variable.
            this.variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                [FormEnabledFilter] = new MigrateVariableContext()
                {
                    OldName = FormEnabledFilter,
                    NewName = "FormUserState",
                    OldDisplayName = "Account status",
                    MigrateVariable = MigratorHelpers.MigrateFormEnabledFilter
                },
                [FormCMDFilter] = new MigrateVariableContext()
                {
                    OldName = FormCMDFilter,
                    NewName = FormCMDFilter,
                    OldDisplayName = "Display Name/Email starts with",
                    MigrateVariable = MigratorHelpers.MigrateMsolFormCMDFilter
                },
                [FormTitleFilter] = new MigrateVariableContext()
                {
                    OldName = FormTitleFilter,
                    NewName = FormCMDFilter,
                    OldDisplayName = "Filter by Title",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nvs) =>
                    {
                        // The title filter becomes a starts-with clause on the Graph property
                        // jobTitle. The lambda only pins that property name for the shared helper,
                        // and the five entries below repeat the pattern with their own property.
                        MigratorHelpers.MigrateMsolStartsWithFilter("jobTitle", mc, mvc, ov, nvs);
                    }
                },
                [FormDepartmentFilter] = new MigrateVariableContext()
                {
                    OldName = FormDepartmentFilter,
                    NewName = FormCMDFilter,
                    OldDisplayName = "Filter by Department",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nvs) =>
                    {
                        MigratorHelpers.MigrateMsolStartsWithFilter("department", mc, mvc, ov, nvs);
                    }
                },
                [FormCityFilter] = new MigrateVariableContext()
                {
                    OldName = FormCityFilter,
                    NewName = FormCMDFilter,
                    OldDisplayName = "Filter by City",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nvs) =>
                    {
                        MigratorHelpers.MigrateMsolStartsWithFilter("city", mc, mvc, ov, nvs);
                    }
                },
                [FormStateFilter] = new MigrateVariableContext()
                {
                    OldName = FormStateFilter,
                    NewName = FormCMDFilter,
                    OldDisplayName = "Filter by State",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nvs) =>
                    {
                        MigratorHelpers.MigrateMsolStartsWithFilter("state", mc, mvc, ov, nvs);
                    }
                },
                [FormCountryFilter] = new MigrateVariableContext()
                {
                    OldName = FormCountryFilter,
                    NewName = FormCMDFilter,
                    OldDisplayName = "Filter by Country",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nvs) =>
                    {
                        MigratorHelpers.MigrateMsolStartsWithFilter("country", mc, mvc, ov, nvs);
                    }
                },
                [FormUsageLocationFilter] = new MigrateVariableContext()
                {
                    OldName = FormUsageLocationFilter,
                    NewName = FormCMDFilter,
                    OldDisplayName = "Filter by Usage Location",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nvs) =>
                    {
                        MigratorHelpers.MigrateMsolStartsWithFilter("usageLocation", mc, mvc, ov, nvs);
                    }
                },
                [FormFilter] = new MigrateVariableContext()
                {
                    OldName = FormFilter,
                    NewName = "FormPostFilter",
                    OldDisplayName = "Filter",
                    MigrateVariable = this.Migrate365PostFilterExtractIsLicense
                },
                [FormSelectProperties] = new MigrateVariableContext()
                {
                    OldName = FormSelectProperties,
                    NewName = FormSelectProperties,
                    OldDisplayName = "Additional Properties to Display",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nv) =>
                    {
                        // SpecificAdditionalProperties is used only when the old value is empty or
                        // a PowerShell null; no remove list is passed.
                        this.MigrateSelectAndSortProperties(mc, mvc, ov, nv, SpecificAdditionalProperties, null);
                    }
                },
                [FormSort] = new MigrateVariableContext()
                {
                    OldName = FormSort,
                    NewName = FormSort,
                    OldDisplayName = "Sort by",
                    MigrateVariable = (MigrateContext mc, MigrateVariableContext mvc, ExtSetVal ov, List<ExtSetVal> nv) =>
                    {
                        // Sort by is in Graph style: need to migrate again.
                        this.MigrateSelectAndSortProperties(mc, mvc, ov, nv, null, null);
                    }
                },
                [FormMaxResults] = new MigrateVariableContext()
                {
                    OldName = FormMaxResults,
                    NewName = FormMaxResults,
                    OldDisplayName = "Maximum number of users",
                    MigrateVariable = null
                }
            };
        }

        /// <summary>
        /// Returns false as soon as the base migration fails, leaving the three extra settings
        /// unwritten; otherwise it adds them and returns true.
        /// </summary>
        protected override bool InternalMigrate(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, List<string> paramsNotMigrated, List<string> errors)
        {
            if (!base.InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors))
            {
                return false;
            }

            // Reads the old rule's raw FormFilter text rather than the migrated FormPostFilter, so
            // the IsLicensed test sees the original PowerShell clause.
            this.MigrateFormOnlyLicensedUsers(oldRule.QueryVarVals, newRule.QueryVarVals);
            // Both service-plan switches end up $True whatever the old rule held.
            this.MigrateFormShowServicePlanDetails(newRule.QueryVarVals);
            this.MigrateFormShowServicePlanStatus(newRule.QueryVarVals);

            return true;
        }

        /// <summary>
        /// Finds FormShowServicePlanDetails by case-insensitive id and appends it when absent, then
        /// overwrites any existing value with $True; MigrateFormShowServicePlanStatus does the same
        /// for its own variable.
        /// </summary>
        void MigrateFormShowServicePlanDetails(List<ExtSetVal> newVariables)
        {
            var newVar = newVariables != null ? newVariables.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormShowServicePlanDetails)) : null;
            if (newVar == null)
            {
                newVar = new ExtSetVal() { Id = FormShowServicePlanDetails };
                newVariables.Add(newVar);
            }

            newVar.Val = "$True";
        }
        void MigrateFormShowServicePlanStatus(List<ExtSetVal> newVariables)
        {
            var newVar = newVariables != null ? newVariables.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormShowServicePlanStatus)) : null;
            if (newVar == null)
            {
                newVar = new ExtSetVal() { Id = FormShowServicePlanStatus };
                newVariables.Add(newVar);
            }

            newVar.Val = "$True";
        }

        /// <summary>
        /// Maps the old filter text to a three-state switch by plain substring search. Text
        /// containing {$_.IsLicensed -eq "$True"} gives $True, and text containing {$_.IsLicensed
        /// -ne "True"} gives $False. A missing filter, a filter without IsLicensed, or any other
        /// IsLicensed form gives ($null).
        /// </summary>
        void MigrateFormOnlyLicensedUsers(List<ExtSetVal> oldVariables, List<ExtSetVal> newVariables)
        {
            // The new variable is created before the old filter is inspected, so it exists in
            // every outcome.
            var onlyLicensedUsersNewVar = newVariables != null ? newVariables.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormOnlyLicensedUsers)) : null;
            if (onlyLicensedUsersNewVar == null)
            {
                onlyLicensedUsersNewVar = new ExtSetVal() { Id = FormOnlyLicensedUsers };
                newVariables.Add(onlyLicensedUsersNewVar);
            }

            var filterOldVar = oldVariables != null ? oldVariables.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormFilter)) : null;
            // Quick pre-check: if the word IsLicensed is absent, neither exact pattern below can
            // match.
            if (filterOldVar == null || !filterOldVar.Val.Contains("IsLicensed"))
            {
                onlyLicensedUsersNewVar.Val = "($null)";
                return;
            }

            // The match is exact, spacing and quotes included. For example, {$_.IsLicensed -eq
            // $True} without quotes matches neither pattern and falls through to ($null).
            if (filterOldVar.Val.Contains("{$_.IsLicensed -eq \"$True\"}"))
            {
                onlyLicensedUsersNewVar.Val = "$True";
                return;
            }
            else if (filterOldVar.Val.Contains("{$_.IsLicensed -ne \"True\"}"))
            {
                onlyLicensedUsersNewVar.Val = "$False";
                return;
            }

            // Reached when IsLicensed appears in another form, such as {$_.IsLicensed -eq $False},
            // which contains neither pattern.
            onlyLicensedUsersNewVar.Val = "($null)";
        }
    }
}
