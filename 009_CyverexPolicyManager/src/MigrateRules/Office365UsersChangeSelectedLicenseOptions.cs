/*
 * Converts an old-format rule that changes selected license service options into the new format.
 * Its variable table extends the pattern of the other license migrators: FormEnabledFilter becomes
 * FormUserState, and several old variables are listed with no new name and no converter.
 * SelectedLicenseOptions is the one entry that also reads from the old rule. Its converter takes
 * the enable-or-disable choice from the old LicenseOptionsActionsMethod action variable, then
 * passes that choice with the legacy and modern license caches to ChangeServicesMigrator. That
 * produces the FormLicenseOptions value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManager.Licenses;
using static Cyverex.PolicyManager.MigrateRules.RuleMigratorBase;
using static Cyverex.PolicyManager.PolicyManagerWindowsService;
using LicenseCache = Cyverex.PolicyManager.Licenses.LicenseCache;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class Office365UsersChangeSelectedLicenseOptions : LicenseRuleMigrator
    {
        /// <summary>
        /// Appears both as a table key, with no converter, and as the id looked up in the old
        /// rule's ActionVarVals. Its value only feeds the service-action conversion.
        /// </summary>
        private const string LicenseActionMethod = "LicenseOptionsActionsMethod";
        /// <summary>
        /// The SelectedLicenseOptions lambda captures the oldRule argument, so the table built here
        /// is tied to the rule passed in this call.
        /// </summary>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Keys are old ids compared ignoring case. Select properties passes
            // AdditionalProperties with a null second extra, unlike the revoke migrator's
            // "LicenseReconciliationNeeded". Entries after the inline comment have a null
            // MigrateVariable, and all but SelectedLicenseOptions have a null NewName.
            variableMigrators = new Dictionary<string, MigrateVariableContext>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["FormEnabledFilter"] = new MigrateVariableContext
                {
                    OldName = "FormEnabledFilter",
                    NewName = "FormUserState",
                    OldDisplayName = "Account status",
                    MigrateVariable = MigratorHelpers.MigrateFormEnabledFilter
                },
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
                    MigrateVariable = (mc, mvc, ov, nv) => MigratorHelpers.MigrateMsolStartsWithFilter("jobTitle", mc, mvc, ov, nv)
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
                    MigrateVariable = (mc, mvc, ov, nv) => MigrateSelectAndSortProperties(mc, mvc, ov, nv, AdditionalProperties, null)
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
                },

                // unused or migrated variables
                ["FormStopIfChangesDetected"] = new MigrateVariableContext { OldName = "FormStopIfChangesDetected", NewName = null, OldDisplayName = "Stop rule if tenant licensing change detected", MigrateVariable = null },
                [LicenseActionMethod] = new MigrateVariableContext { OldName = LicenseActionMethod, NewName = null, OldDisplayName = "Action", MigrateVariable = null },
                ["SelectedLicenseOptions"] = new MigrateVariableContext { OldName = "SelectedLicenseOptions", NewName = "FormLicenseOptions", OldDisplayName = "License options", MigrateVariable = (mc, mvc, ov, nv) => MigrateServiceAction(oldRule, mc, mvc, ov, nv) },
                ["SelectedLicenseMethod"] = new MigrateVariableContext { OldName = "SelectedLicenseMethod", NewName = null, OldDisplayName = "License update order", MigrateVariable = null },
                ["FormPrecedenceList"] = new MigrateVariableContext { OldName = "FormPrecedenceList", NewName = null, OldDisplayName = "Enforce license precedence (Advanced)", MigrateVariable = null },
                ["FormCyverexStopActionOnError"] = new MigrateVariableContext { OldName = "FormCyverexStopActionOnError", NewName = null, OldDisplayName = "Stop rule if errors exceed", MigrateVariable = null },
            };
        }
        /// <summary>
        /// Builds FormLicenseOptions from SelectedLicenseOptions. Steps: find or append the target
        /// variable, choose the action from the old rule, then convert the old value through
        /// ChangeServicesMigrator.
        /// </summary>
        private void MigrateServiceAction(PSQueryPolicyRule oldRule, MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            // The target is looked up by the new name, ignoring case. It is appended before the
            // action is checked, so a throw below leaves an appended entry whose value was not set
            // here.
            var newVar = newVariables?.FirstOrDefault(a => System.StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
            // A variable created here takes the new name as its id.
            if (newVar == null)
                newVariables.Add(newVar = new ExtSetVal { Id = migrateVariableContext.NewName });


            // The action is read from the old rule's action variables, not from the variable being
            // migrated. A null rule, a null list or a missing entry all give null.
            var licenseActionMethod = oldRule?.ActionVarVals?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, LicenseActionMethod));
            // "0" maps to Enable and "1" maps to Disable. Null, from a missing variable, or any
            // other string reaches the discard arm, which throws a NotMigratedParamException with
            // an empty message passed through ErrorHelper with this method's name.
            var action = licenseActionMethod?.Val switch
            {
                "0" => ServiceItemAction.Enable,
                "1" => ServiceItemAction.Disable,
                _ => throw ErrorHelper(new NotMigratedParamException(string.Empty), nameof(MigrateServiceAction))
            };

            // Both caches come from the same migrate context. The converter gets both of them plus
            // the action, so it can relate entries in the old value to their counterparts in the
            // modern cache.
            var oldLicCache = GetLegacyLicenseCache(migrateContext);
            var newLicCache = GetModernLicenseCache(migrateContext);
            var servicesMigrator = new ChangeServicesMigrator(oldLicCache, newLicCache, action);
            // The old value is passed as is, and the converter's result replaces the target's
            // value.
            newVar.Val = servicesMigrator.Migrate(oldVar.Val);
        }
    }
}
