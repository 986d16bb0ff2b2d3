/*
 * Builds the variable map that converts an older AD-user license-enforcement rule into its newer
 * form. The rule's variables are keyed by old name, and each key maps to a MigrateVariableContext
 * with the target name, the old display label and the delegate that moves the value. Unlike the
 * group rule map, it covers AD scope, the AD query filter and the AD post filter instead of group
 * include and exclude lists. Its license-related entries use the same names and converters as the
 * group rule map. Four settings carry neither a new name nor a delegate, so they get no target
 * here.
 */
using Cyverex.PolicyManager.Common;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// Sealed LicenseRuleMigrator whose only work is to define the variable table the inherited
    /// migration logic reads through variableMigrators.
    /// </summary>
    internal sealed class AdUsersEnforceLicenseMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// Overrides the base hook and builds a new table each time it runs, overwriting the
        /// inherited field. The old and new rule arguments are not consulted while the table is
        /// built.
        /// </summary>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Keys compare with OrdinalIgnoreCase, so an old rule that spells a variable
            // "formcmdfilter" still matches the FormCMDFilter entry and maps to "FormADFilter".
            // Adding a second key that differs only in letter case makes the initializer throw
            // ArgumentException. Of the 19 entries, FormScope, ADFormFilter and FormCMDFilter are
            // specific to user queries; ADFormFilter becomes FormAdPostFilter.
            // FormCyverexStopActionOnError, FormStopIfChangesDetected, SelectedLicenseMethod and
            // FormPrecedenceList have null NewName and null MigrateVariable.
            // FormChangeAlreadyAssigned, FormFilter and SelectedLicenseOptions use
            // MigrateChangeAlreadyAssigned, MigrateMsolPostFilter and MigrateLicenseAction rather
            // than MigrateVariableAsIs.
            this.variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "FormScope",
                    new MigrateVariableContext()
                    {
                        OldName = "FormScope",
                        NewName = "FormScope",
                        OldDisplayName = "Limit AD scope to this Domain or OU",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormCMDFilter",
                    new MigrateVariableContext()
                    {
                        OldName = "FormCMDFilter",
                        NewName = "FormADFilter",
                        OldDisplayName = "AD query criteria",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "ADFormFilter",
                    new MigrateVariableContext()
                    {
                        OldName = "ADFormFilter",
                        NewName = "FormAdPostFilter",
                        OldDisplayName = "Filter AD query results",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormSelectProperties",
                    new MigrateVariableContext()
                    {
                        OldName = "FormSelectProperties",
                        NewName = "FormSelectProperties",
                        OldDisplayName = "Returned properties",
                        MigrateVariable = (mc, mvc, ov, nv) =>
                        {
                            // Wraps MigrateSelectAndSortProperties in a lambda so the extra
                            // AdditionalProperties argument can be supplied while the delegate
                            // keeps its four parameters (mc, mvc, ov, nv). Its label here is
                            // "Returned properties" rather than the group rule's "Properties to
                            // display", but the old name, new name and converter call are the
                            // same.
                            this.MigrateSelectAndSortProperties(mc, mvc, ov, nv, AdditionalProperties);
                        }
                    }
                },

                {
                    "FormSort",
                    new MigrateVariableContext()
                    {
                        OldName = "FormSort",
                        NewName = "FormSort",
                        OldDisplayName = "Sort by",
                        MigrateVariable = (mc, mvc, ov, nv) =>
                        {
                            // Sort properties go through the same helper with no additional
                            // property list, so only the selected-properties entry receives
                            // AdditionalProperties. If sort columns must also cover those extra
                            // properties, this call is the one that would need the argument.
                            this.MigrateSelectAndSortProperties(mc, mvc, ov, nv);
                        }
                    }
                },

                {
                    "FormChangeAlreadyAssigned",
                    new MigrateVariableContext()
                    {
                        OldName = "FormChangeAlreadyAssigned",
                        NewName = "FormOnlyLicensedUsers",
                        OldDisplayName = "Apply to unlicensed users only",
                        MigrateVariable = MigrateChangeAlreadyAssigned
                    }
                },

                {
                    "FormExcludeDisabledOffice365Users",
                    new MigrateVariableContext()
                    {
                        OldName = "FormExcludeDisabledOffice365Users",
                        NewName = "FormExcludeDisabledMs365Users",
                        OldDisplayName = "Exclude Office 365 disabled users",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormFilterExcludeDisabled",
                    new MigrateVariableContext()
                    {
                        OldName = "FormFilterExcludeDisabled",
                        NewName = "FormExcludeDisabledAdUsers",
                        OldDisplayName = "Exclude disabled users from hybrid mapping",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormFilterExcludeSharedMbx",
                    new MigrateVariableContext()
                    {
                        OldName = "FormFilterExcludeSharedMbx",
                        NewName = "FormFilterExcludeSharedMbx",
                        OldDisplayName = "Exclude shared mailboxes",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormMaxResults",
                    new MigrateVariableContext()
                    {
                        OldName = "FormMaxResults",
                        NewName = "FormMaxResults",
                        OldDisplayName = "Maximum number of users",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormInitializationScript",
                    new MigrateVariableContext()
                    {
                        OldName = "FormInitializationScript",
                        NewName = "FormInitializationScript",
                        OldDisplayName = "Script",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormCyverexStopActionOnError",
                    new MigrateVariableContext()
                    {
                        OldName = "FormCyverexStopActionOnError",
                        NewName = null,
                        OldDisplayName = "Stop rule if errors exceed",
                        MigrateVariable = null
                    }
                },

                {
                    "UsageLocationMode",
                    new MigrateVariableContext()
                    {
                        OldName = "UsageLocationMode",
                        NewName = "UsageLocationMode",
                        OldDisplayName = "Change UsageLocation only if not set",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "UsageLocation",
                    new MigrateVariableContext()
                    {
                        OldName = "UsageLocation",
                        NewName = "UsageLocation",
                        OldDisplayName = "Usage Location",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormStopIfChangesDetected",
                    new MigrateVariableContext()
                    {
                        OldName = "FormStopIfChangesDetected",
                        NewName = null,
                        OldDisplayName = "Stop rule if tenant licensing change detected",
                        MigrateVariable = null
                    }
                },

                {
                    "SelectedLicenseMethod",
                    new MigrateVariableContext()
                    {
                        OldName = "SelectedLicenseMethod",
                        NewName = null,
                        OldDisplayName = "License update order",
                        MigrateVariable = null
                    }
                },

                {
                    "FormPrecedenceList",
                    new MigrateVariableContext()
                    {
                        OldName = "FormPrecedenceList",
                        NewName = null,
                        OldDisplayName = "Enforce license precedence (Advanced)",
                        MigrateVariable = null
                    }
                },

                {
                    "FormFilter",
                    new MigrateVariableContext()
                    {
                        OldName = "FormFilter",
                        NewName = "FormMs365PostFilter",
                        OldDisplayName = "Filter Office 365 query results",
                        MigrateVariable = MigrateMsolPostFilter
                    }
                },

                {
                    "SelectedLicenseOptions",
                    new MigrateVariableContext()
                    {
                        OldName = "SelectedLicenseOptions",
                        NewName = "FormLicenseOptions",
                        OldDisplayName = "License options",
                        MigrateVariable = MigrateLicenseAction
                    }
                },
            };
        }
    }
}
