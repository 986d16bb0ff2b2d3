/*
 * Converts an old query rule for guest users' licenses into the new rule layout, then forces two
 * of the new rule's variables. InitMigrators fills the inherited variableMigrators table. The
 * table is keyed by old variable name with case ignored, and each entry holds the variable's new
 * name, its old display text and its conversion delegate. InternalMigrate runs the base migration
 * first and, only when that returns true, sets FormUserType to "Guest" and FormOnlyLicensedUsers
 * to "$True" on the rule it got back. The select and sort conversions share one removal list, so
 * both are handed the same names.
 */
using Cyverex.PolicyManager.Common;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class Office365GuestsLicensesAssignedMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// The id is looked up ignoring case, so an existing entry spelled formusertype is updated
        /// rather than duplicated.
        /// </summary>
        private const string FormUserType = "FormUserType";
        private const string FormOnlyLicensedUsers = "FormOnlyLicensedUsers";
        /// <summary>
        /// Eight comma-separated entries: seven are written as Name~Text and Department stands
        /// bare. The literals are joined at compile time, so every piece but the last must end in a
        /// comma; dropping the one after Department would give "DepartmentLicenseNames~Licenses".
        /// </summary>
        private const string SpecificAdditionalProperties = "DisplayName~Display Name," +
                                                            "UserPrincipalName~User Principal Name," +
                                                            "Department," +
                                                            "LicenseNames~Licenses," +
                                                            "ServicePlanNames~Assigned apps," +
                                                            "DisabledServicePlanNames~Disabled apps," +
                                                            "MonthlyCost~Monthly Cost," +
                                                            "EstimatedYearlyCost~Estimated Yearly Cost";

        /// <summary>
        /// Four names handed to both the select and sort conversions. Same comma rule as the list
        /// above; there is no trailing comma after "License", so adding a name means adding a comma
        /// there first.
        /// </summary>
        private const string SpecificPropertiesToRemove = "BlockCredential," +
                                                          "Monthly Cost," +
                                                          "Yearly Cost," +
                                                          "License";

        /// <summary>
        /// Builds a new table on each call, replacing any earlier one. Seven old names converge on
        /// FormCMDFilter: FormCMDFilter through its own converter, and six field filters that
        /// differ only in the attribute passed to MigrateMsolStartsWithFilter, for example
        /// FormCityFilter passes "city". FormEnabledFilter becomes FormUserState and FormFilter
        /// becomes FormPostFilter. Because the dictionary ignores case, a rule holding
        /// "formcityfilter" hits the same entry.
        /// </summary>
        protected override void InitMigrators(MigrateContext migrateContext,
                                              PSQueryPolicyRule oldRule,
                                              PSQueryPolicyRule newRule)
        {
            // initializing migratros

            variableMigrators = new Dictionary<string, MigrateVariableContext>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["FormEnabledFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormEnabledFilter",
                    NewName = "FormUserState",
                    OldDisplayName = "Account status",
                    MigrateVariable = MigratorHelpers.MigrateFormEnabledFilter
                },
                ["FormCMDFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormCMDFilter",
                    NewName = "FormCMDFilter",
                    OldDisplayName = "Display Name/Email starts with",
                    MigrateVariable = MigratorHelpers.MigrateMsolFormCMDFilter
                },
                ["FormTitleFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormTitleFilter",
                    NewName = "FormCMDFilter",
                    OldDisplayName = "Filter by Title",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("jobTitle", mc, mvc, ov, nvs); }
                },
                ["FormDepartmentFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormDepartmentFilter",
                    NewName = "FormCMDFilter",
                    OldDisplayName = "Filter by Department",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("department", mc, mvc, ov, nvs); }
                },
                ["FormCityFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormCityFilter",
                    NewName = "FormCMDFilter",
                    OldDisplayName = "Filter by City",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("city", mc, mvc, ov, nvs); }
                },
                ["FormStateFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormStateFilter",
                    NewName = "FormCMDFilter",
                    OldDisplayName = "Filter by State",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("state", mc, mvc, ov, nvs); }
                },
                ["FormCountryFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormCountryFilter",
                    NewName = "FormCMDFilter",
                    OldDisplayName = "Filter by Country",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("country", mc, mvc, ov, nvs); }
                },
                ["FormUsageLocationFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormUsageLocationFilter",
                    NewName = "FormCMDFilter",
                    OldDisplayName = "Filter by Usage Location",
                    MigrateVariable = (mc, mvc, ov, nvs) => { MigratorHelpers.MigrateMsolStartsWithFilter("usageLocation", mc, mvc, ov, nvs); }
                },
                ["FormFilter"] = new MigrateVariableContext()
                {
                    OldName = "FormFilter",
                    NewName = "FormPostFilter",
                    OldDisplayName = "Filter",
                    MigrateVariable = Migrate365PostFilterExtractIsLicense
                },
                ["FormSelectProperties"] = new MigrateVariableContext()
                {
                    OldName = "FormSelectProperties",
                    NewName = "FormSelectProperties",
                    OldDisplayName = "Additional Properties to Display",
                    MigrateVariable = (mc, mvc, ov, nv) =>
                    {
                        // Only this entry passes SpecificAdditionalProperties; the Sort entry
                        // below passes null in that position while sharing the same removal list.
                        MigrateSelectAndSortProperties(mc, mvc, ov, nv, SpecificAdditionalProperties, SpecificPropertiesToRemove);
                    }
                },
                ["FormSort"] = new MigrateVariableContext()
                {
                    OldName = "FormSort",
                    NewName = "FormSort",
                    OldDisplayName = "Sort by",
                    MigrateVariable = (mc, mvc, ov, nv) =>
                    {
                        MigrateSelectAndSortProperties(mc, mvc, ov, nv, null, SpecificPropertiesToRemove);
                    }
                },
            };
        }

        /// <summary>
        /// Returns exactly what the base returns; the forced variables are written only on true, so
        /// a failed base migration leaves them untouched.
        /// </summary>
        protected override bool InternalMigrate(
                                               MigrateContext migrateContext,
                                               PSQueryPolicyRule oldRule,
                                               ref PSQueryPolicyRule newRule,
                                               List<string> paramsNotMigrated,
                                               List<string> errors)
        {
            // newRule is passed by ref, so the base may replace it; QueryVarVals is read after the
            // call so the forced values land on the rule actually returned. Running these after
            // the base also means they overwrite any value it set for the same ids.
            if (base.InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors))
            {
                // migrating QueryVar_FormUserType
                MigrateFormUserType(newRule.QueryVarVals);
                // migrating QueryVar_FormOnlyLicensedUsers
                MigrateFormOnlyLicensedUsers(newRule.QueryVarVals);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the first variable whose Id matches FormUserType ignoring case, appends a new one
        /// when none matches, and sets Val to "Guest" either way. If the list holds two matching
        /// entries, only the first is changed.
        /// </summary>
        private void MigrateFormUserType(List<ExtSetVal> newVariables)
        {
            ExtSetVal newExtVariable = newVariables?.FirstOrDefault(a => System.StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormUserType));
            // No match: a fresh entry carrying only its Id is appended, and the assignment below
            // fills it, so both paths end with the chosen entry holding "Guest".
            if (newExtVariable == null)
            {
                newExtVariable = new ExtSetVal()
                {
                    Id = FormUserType
                };
                newVariables.Add(newExtVariable);
            }
            newExtVariable.Val = "Guest";
        }

        /// <summary>
        /// Same find-or-append pattern as MigrateFormUserType, but the value written is the string
        /// "$True"; an existing "$False" would be overwritten.
        /// </summary>
        private void MigrateFormOnlyLicensedUsers(List<ExtSetVal> newVariables)
        {
            ExtSetVal newExtVariable = newVariables?.FirstOrDefault(a => System.StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormOnlyLicensedUsers));
            if (newExtVariable == null)
            {
                newExtVariable = new ExtSetVal()
                {
                    Id = FormOnlyLicensedUsers
                };
                newVariables.Add(newExtVariable);
            }
            newExtVariable.Val = "$True";
        }

    }
}
