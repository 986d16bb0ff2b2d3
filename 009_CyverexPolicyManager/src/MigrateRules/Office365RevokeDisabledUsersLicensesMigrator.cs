/*
 * Converts an old-format policy rule into the new format. It maps each old query variable to a new
 * variable and a conversion routine, then writes two fixed values into the result. InitMigrators
 * builds the mapping table. Several old attribute filters all target FormCMDFilter, FormFilter
 * becomes FormPostFilter, and the properties, sort and result-limit variables carry over.
 * InternalMigrate runs the base migration first and, only when it succeeds, adds a license action
 * that unassigns every license not listed (the list is empty) and sets FormUserState to a fixed
 * value.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Model;
using static Cyverex.PolicyManager.MigrateRules.RuleMigratorBase;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class Office365RevokeDisabledUsersLicensesMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// Id of the action variable that holds the serialized license action; matched ignoring
        /// case.
        /// </summary>
        private const string FormLicenseOptionsId = "FormLicenseOptions";
        /// <summary>
        /// Id of the query variable that receives the fixed user-state value; matched ignoring
        /// case.
        /// </summary>
        private const string FormUserState = "FormUserState";

        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {

            // Keys are old variable ids compared ignoring case. Seven entries share the new name
            // FormCMDFilter, so their converters all receive the same target, and each
            // MigratorHelpers routine decides how its value is merged there. Select properties
            // passes AdditionalProperties plus "LicenseReconciliationNeeded", while sort passes
            // two nulls.
            variableMigrators = new Dictionary<string, MigrateVariableContext>(System.StringComparer.OrdinalIgnoreCase)
            {
                [nameof(FormCMDFilter)] = new MigrateVariableContext
                {
                    OldName = nameof(FormCMDFilter),
                    NewName = nameof(FormCMDFilter),
                    OldDisplayName = "Display Name/Email starts with",
                    MigrateVariable = MigratorHelpers.MigrateMsolFormCMDFilter
                },
                ["FormTitleFilter"] = new MigrateVariableContext
                {
                    OldName = "FormTitleFilter",
                    NewName = nameof(FormCMDFilter),
                    OldDisplayName = "Filter by Title",
                    MigrateVariable = (mc,mvc,ov,nv) => MigratorHelpers.MigrateMsolStartsWithFilter("jobTitle", mc, mvc, ov, nv)
                },
                ["FormDepartmentFilter"] = new MigrateVariableContext
                {
                    OldName = "FormDepartmentFilter",
                    NewName = nameof(FormCMDFilter),
                    OldDisplayName = "Filter by Department",
                    MigrateVariable = (mc, mvc, ov, nv) => MigratorHelpers.MigrateMsolStartsWithFilter("department", mc, mvc, ov, nv)
                },
                ["FormCityFilter"] = new MigrateVariableContext
                {
                    OldName = "FormCityFilter",
                    NewName = nameof(FormCMDFilter),
                    OldDisplayName = "Filter by City",
                    MigrateVariable = (mc, mvc, ov, nv) => MigratorHelpers.MigrateMsolStartsWithFilter("city", mc, mvc, ov, nv)
                },
                ["FormStateFilter"] = new MigrateVariableContext
                {
                    OldName = "FormStateFilter",
                    NewName = nameof(FormCMDFilter),
                    OldDisplayName = "Filter by State",
                    MigrateVariable = (mc, mvc, ov, nv) => MigratorHelpers.MigrateMsolStartsWithFilter("state", mc, mvc, ov, nv)
                },
                ["FormCountryFilter"] = new MigrateVariableContext
                {
                    OldName = "FormCountryFilter",
                    NewName = nameof(FormCMDFilter),
                    OldDisplayName = "Filter by Country",
                    MigrateVariable = (mc, mvc, ov, nv) => MigratorHelpers.MigrateMsolStartsWithFilter("country", mc, mvc, ov, nv)
                },
                ["FormUsageLocationFilter"] = new MigrateVariableContext
                {
                    OldName = "FormUsageLocationFilter",
                    NewName = nameof(FormCMDFilter),
                    OldDisplayName = "Filter by Usage Location",
                    MigrateVariable = (mc, mvc, ov, nv) => MigratorHelpers.MigrateMsolStartsWithFilter("usageLocation", mc, mvc, ov, nv),
                },
                ["FormFilter"] = new MigrateVariableContext
                {
                    OldName = "FormFilter",
                    NewName = nameof(FormPostFilter),
                    OldDisplayName = "Filter",
                    MigrateVariable = MigrateMsolPostFilter
                },
                [nameof(FormSelectProperties)] = new MigrateVariableContext
                {
                    OldName = nameof(FormSelectProperties),
                    NewName = nameof(FormSelectProperties),
                    OldDisplayName = "Properties to display",
                    MigrateVariable = (mc, mvc, ov, nv) => MigrateSelectAndSortProperties(mc, mvc, ov, nv, AdditionalProperties, "LicenseReconciliationNeeded")
                },
                [nameof(FormSort)] = new MigrateVariableContext
                {
                    OldName = nameof(FormSort),
                    NewName = nameof(FormSort),
                    OldDisplayName = "Sort by",
                    MigrateVariable = (mc, mvc, ov, nv) => MigrateSelectAndSortProperties(mc, mvc, ov, nv, null, null)
                },
                ["FormMaxResults"] = new MigrateVariableContext
                {
                    OldName = "FormMaxResults",
                    NewName = nameof(FormMaxResults),
                    OldDisplayName = "Limit query for Office 365",
                    MigrateVariable = MigrateVariableAsIs
                }
            };
        }

        /// <summary>
        /// Returns the base result unchanged. The fixed values are added only after a successful
        /// base migration, so a failed rule gets no license action or user state.
        /// </summary>
        protected override bool InternalMigrate(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, List<string> paramsNotMigrated, List<string> errors)
        {
            if (base.InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors))
            {
                // Reads newRule after the base call because newRule is passed by ref and the base
                // may have replaced the instance. The action goes into ActionVarVals and the user
                // state into QueryVarVals.
                MigrateRemoveLicenseAction(newRule.ActionVarVals);
                MigrateFormUserState(newRule.QueryVarVals);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Finds the FormLicenseOptions entry, or appends one with that id, then overwrites its
        /// value whatever the base migration put there.
        /// </summary>
        private void MigrateRemoveLicenseAction(List<ExtSetVal> newVariables)
        {
            var formLicenseOptions = newVariables?.FirstOrDefault(a => System.StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormLicenseOptionsId));
            if(formLicenseOptions == null)
                newVariables.Add(formLicenseOptions = new ExtSetVal {Id= FormLicenseOptionsId});
            // The model lists no licenses, so only OtherLicensesAction applies: every assigned
            // license falls under "other" and is unassigned. The model is stored as its XML form.
            formLicenseOptions.Val = new LicenseActionModel
            {
                Licenses = new List<LicenseItemActionModel>(),
                OtherLicensesAction = LicenseItemAction.Unassign
            }.ToXml();
        }
        /// <summary>
        /// Uses the same find-or-append pattern as the license action. The fixed value overwrites
        /// any FormUserState value produced from the old variables.
        /// </summary>
        private void MigrateFormUserState(List<ExtSetVal> newVariables)
        {
            var formUserState = newVariables?.FirstOrDefault(a => System.StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormUserState));
            if (formUserState == null)
                newVariables.Add(formUserState = new ExtSetVal { Id = FormUserState });
            formUserState.Val = "2";
        }
    }
}
