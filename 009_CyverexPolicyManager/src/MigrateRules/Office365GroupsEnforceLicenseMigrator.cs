/*
 * Supplies the variable table for migrating an Office 365 group license-enforcement rule. The
 * migration flow is inherited from LicenseRuleMigrator, and this class only fills
 * variableMigrators when InitMigrators runs. For each old variable, the table gives the new
 * variable name and the function that converts its value.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.QueryEngine;
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class Office365GroupsEnforceLicenseMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// Ignores all three parameters and builds a new dictionary on every call, replacing any
        /// table already set.
        /// </summary>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Keys match old names ignoring case. FormGroupID becomes FormIncludeGroupId and is
            // copied as is. FormSelectProperties passes AdditionalProperties to
            // MigrateSelectAndSortProperties, while FormSort passes null. SelectedLicenseOptions
            // becomes FormLicenseOptions through MigrateLicenseAction. The four entries with a
            // null NewName and a null MigrateVariable give those old variables no counterpart in
            // the new rule.
            this.variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                ["FormGroupID"] = new MigrateVariableContext() { OldName = "FormGroupID", NewName = "FormIncludeGroupId", OldDisplayName = "Office 365 Group", MigrateVariable = MigrateVariableAsIs },
                ["FormSelectProperties"] = new MigrateVariableContext()
                {
                    OldName = "FormSelectProperties",
                    NewName = "FormSelectProperties",
                    OldDisplayName = "Properties to display",
                    MigrateVariable = (mc, mvc, ov, nv) => { MigrateSelectAndSortProperties(mc, mvc, ov, nv, AdditionalProperties, null); }
                },
                ["FormSort"] = new MigrateVariableContext()
                {
                    OldName = "FormSort",
                    NewName = "FormSort",
                    OldDisplayName = "Sort by",
                    MigrateVariable = (mc, mvc, ov, nv) => { MigrateSelectAndSortProperties(mc, mvc, ov, nv, null, null); }
                },
                ["FormStopIfChangesDetected"] = new MigrateVariableContext()
                {
                    OldName = "FormStopIfChangesDetected",
                    NewName = null,
                    OldDisplayName = "Stop rule if tenant licensing change detected",
                    MigrateVariable = null
                },
                ["FormCyverexStopActionOnError"] = new MigrateVariableContext()
                {
                    OldName = "FormCyverexStopActionOnError",
                    NewName = null, // Variable not needed anymore
                    OldDisplayName = "Stop rule if errors exceed",
                    MigrateVariable = null
                },
                ["SelectedLicenseOptions"] = new MigrateVariableContext()
                {
                    OldName = "SelectedLicenseOptions",
                    NewName = "FormLicenseOptions",
                    OldDisplayName = "License options",
                    MigrateVariable = MigrateLicenseAction
                },
                ["SelectedLicenseMethod"] = new MigrateVariableContext()
                {
                    OldName = "SelectedLicenseMethod",
                    NewName = null,
                    OldDisplayName = "License update order",
                    MigrateVariable = null
                },
                ["FormPrecedenceList"] = new MigrateVariableContext()
                {
                    OldName = "FormPrecedenceList",
                    NewName = null,
                    OldDisplayName = "Enforce license precedence (Advanced)",
                    MigrateVariable = null
                },
            };
        }
    }
}
