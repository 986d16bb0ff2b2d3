using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Providers.Office365;
using System;
using System.Collections.Generic;
using System.Linq;
using static Cyverex.PolicyManager.MigrateRules.RuleMigratorBase;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// Specific license rule migrator, used when the old and the new version of the rule have a different structure
    /// </summary>
    internal sealed class Office365UsersLicenseNotSetMigrator : LicenseRuleMigrator
    {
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
        /// Properties removed from the select variable on the new rule
        /// </summary>
        private const string SpecificPropertiesToRemove = "Display Name,User Principal Name,User Type";

        /// <inheritdoc/>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Unlike the sibling migrators, this rule carries no filters, only display, sort and
            // limit. Sort passes null for both the additions and the removals, so its properties
            // pass through unchanged by either list.
            variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                {"FormSelectProperties", new MigrateVariableContext { OldName = "FormSelectProperties",
                    NewName = "FormSelectProperties", OldDisplayName = "Additional Properties to Display",
                    MigrateVariable = (mc, mvc, ov, nv) => { MigrateSelectAndSortProperties(mc, mvc, ov, nv, SpecificAdditionalProperties, SpecificPropertiesToRemove); } } },
                {"FormSort", new MigrateVariableContext { OldName = "FormSort",
                    NewName = "FormSort", OldDisplayName = "Sort by",
                    MigrateVariable = (mc, mvc, ov, nv) => { MigrateSelectAndSortProperties(mc, mvc, ov, nv, null, null); } } },
                {"FormMaxResults", new MigrateVariableContext { OldName = "FormMaxResults", NewName = "FormMaxResults", OldDisplayName = "Maximum Returned Results" } },
            };
        }

        /// <inheritdoc/>
        protected override bool InternalMigrate(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, List<string> paramsNotMigrated, List<string> errors)
        {
            // FormOnlyLicensedUsers is added only when the base migration succeeds; otherwise
            // false is returned and the new rule is left without it.
            if (base.InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors))
            {
                // Nothing is read from the old rule here; the option is always forced to the same
                // value.
                MigrateFormOnlyLicensedUsers(newRule.QueryVarVals);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Initialize <see cref="FormOnlyLicensedUsers"/> variable
        /// </summary> 
        /// <param name="newVariables">Value for the new rule's variable collection</param>
        private void MigrateFormOnlyLicensedUsers(List<ExtSetVal> newVariables)
        {
            // If newVariables is null the Add below throws, so callers must supply a list.
            ExtSetVal newVariable = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormOnlyLicensedUsers));
            if (newVariable == null)
                newVariables.Add(newVariable = new ExtSetVal { Id = FormOnlyLicensedUsers });

            // This always overwrites any existing value, so the new rule never restricts results
            // to licensed users.
            newVariable.Val = "$False";
        }
    }
}
