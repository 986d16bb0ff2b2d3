/*
 * Converts an old shared-mailbox license rule into the new rule layout, using a variable table
 * that lists only the select, sort and max-results variables, then forces two variables on the
 * result. InternalMigrate runs the base migration first. Only when that returns true does it set
 * FormUserMailboxType to "Shared" and FormOnlyLicensedUsers to "$True", each by finding a
 * case-insensitive Id match or appending a new entry.
 */
using Cyverex.PolicyManager.Common;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class Office365SharedMailboxesLicensesMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// The id is matched ignoring case, so the entry is reused whatever its casing.
        /// </summary>
        private const string FormUserMailboxType = "FormUserMailboxType";
        private const string FormOnlyLicensedUsers = "FormOnlyLicensedUsers";
        private const string SpecificAdditionalProperties = "DisplayName~Display Name," +
                                                            "UserPrincipalName~User Principal Name," +
                                                            "Department," +
                                                            "LicenseNames~Licenses," +
                                                            "ServicePlanNames~Assigned apps," +
                                                            "DisabledServicePlanNames~Disabled apps," +
                                                            "MonthlyCost~Monthly Cost," +
                                                            "EstimatedYearlyCost~Estimated Yearly Cost";
        /// <summary>
        /// Four comma-separated names for both select and sort. The space after the first comma
        /// sits outside the string, so the joined text begins "IsLicensed,Subscription Type" with
        /// no space.
        /// </summary>
        private const string SpecificPropertiesToRemove = "IsLicensed," + 
                                                          "Subscription Type," +
                                                          "Lost per month," +
                                                          "Lost per year";

        /// <summary>
        /// Only three entries: Select and Sort share the removal list, Select alone also gets
        /// SpecificAdditionalProperties, and FormMaxResults keeps its name with no delegate. Any
        /// other old variable name finds no entry in this table.
        /// </summary>
        protected override void InitMigrators(MigrateContext migrateContext,
                                              PSQueryPolicyRule oldRule,
                                              PSQueryPolicyRule newRule)
        {
            // initializing migratros

            variableMigrators = new Dictionary<string, MigrateVariableContext>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["FormSelectProperties"] = new MigrateVariableContext()
                {
                    OldName = "FormSelectProperties",
                    NewName = "FormSelectProperties",
                    OldDisplayName = "Additional Properties to Display",
                    MigrateVariable = (mc, mvc, ov, nv) =>
                    {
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
                ["FormMaxResults"] = new MigrateVariableContext()
                {
                    OldName = "FormMaxResults",
                    NewName = "FormMaxResults",
                    OldDisplayName = "Maximum Returned Results",
                    MigrateVariable = null
                },
            };
        }

        /// <summary>
        /// Returns the base result unchanged; the two forced variables are written only after a
        /// true result.
        /// </summary>
        protected override bool InternalMigrate(
                                               MigrateContext migrateContext,
                                               PSQueryPolicyRule oldRule,
                                               ref PSQueryPolicyRule newRule,
                                               List<string> paramsNotMigrated,
                                               List<string> errors)
        {
            // Read after the ref call so the writes reach the rule the base left in newRule. The
            // mailbox type is set before the licensed flag, though neither step reads the other.
            if (base.InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors))
            {
                // migrating QueryVar_FormUserMailboxType
                MigrateFormUserMailboxType(newRule.QueryVarVals);
                // migrating QueryVar_FormOnlyLicensedUsers
                MigrateFormOnlyLicensedUsers(newRule.QueryVarVals);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the first case-insensitive match for FormUserMailboxType to "Shared", appending a
        /// new entry first if none matches; a second matching entry would keep its old value.
        /// </summary>
        private void MigrateFormUserMailboxType(List<ExtSetVal> newVariables)
        {
            ExtSetVal newExtVariable = newVariables?.FirstOrDefault(a => System.StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormUserMailboxType));
            if (newExtVariable == null)
            {
                newExtVariable = new ExtSetVal()
                {
                    Id = FormUserMailboxType
                };
                newVariables.Add(newExtVariable);
            }
            newExtVariable.Val = "Shared";
        }

        /// <summary>
        /// Same pattern as MigrateFormUserMailboxType with the string "$True"; an existing value
        /// such as "$False" is replaced.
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
