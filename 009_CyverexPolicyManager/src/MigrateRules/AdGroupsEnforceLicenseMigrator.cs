/*
 * Builds the variable map that converts an older AD-group license-enforcement rule into its newer
 * form. Each entry is keyed by an old variable name and gives a MigrateVariableContext with the
 * old name, the new name, the old display label and the delegate that carries the value across.
 * Most entries use MigrateVariableAsIs. Select and sort properties, the already-assigned flag, the
 * Office 365 post filter and license options each get a dedicated converter. Four settings are
 * listed with neither a new name nor a delegate, so this map names no target for them.
 */
using Cyverex.PolicyManager.Common;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// Sealed subclass of LicenseRuleMigrator whose only member fills the inherited
    /// variableMigrators table; it holds no state of its own beyond that table.
    /// </summary>
    internal sealed class AdGroupsEnforceLicenseMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// Overrides the base hook and assigns a fresh dictionary to variableMigrators on every
        /// call, replacing whatever table was there before. Only the table is built here; the rule
        /// arguments are not read in this body.
        /// </summary>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // The dictionary uses StringComparer.OrdinalIgnoreCase, so a lookup of "formgroupdn"
            // finds the FormGroupDN entry and yields NewName "FormIncludeGroupDN". The collection
            // initializer calls Add for each entry, so two keys differing only in case would throw
            // ArgumentException when the table is built. Each key equals its entry's OldName. The
            // 18 entries fall into three kinds: renamed ones such as FormFilterExcludeDisabled
            // becoming FormExcludeDisabledAdUsers, ones that keep their name such as
            // FormMaxResults, and four with null NewName and null MigrateVariable.
            this.variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "FormGroupDN",
                    new MigrateVariableContext()
                    {
                        OldName = "FormGroupDN",
                        NewName = "FormIncludeGroupDN", 
                        OldDisplayName = "Include AD group members", 
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormExcludeGroupDN",
                    new MigrateVariableContext()
                    {
                        OldName = "FormExcludeGroupDN",
                        NewName = "FormExcludeGroupDN",
                        OldDisplayName = "Exclude AD group members",
                        MigrateVariable = MigrateVariableAsIs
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
                    "FormSelectProperties",
                    new MigrateVariableContext()
                    {
                        OldName = "FormSelectProperties",
                        NewName = "FormSelectProperties",
                        OldDisplayName = "Properties to display",
                        MigrateVariable = (mc, mvc, ov, nv) =>
                        {
                            // The lambda adapts the four-argument MigrateVariable slot to
                            // MigrateSelectAndSortProperties and forwards mc, mvc, ov and nv
                            // unchanged. The selected-properties entry alone also passes
                            // AdditionalProperties, so extra property names are supplied only for
                            // this variable and not for FormSort.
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
                            // The sort entry uses the same helper as the select entry but without
                            // AdditionalProperties. Sort columns are therefore converted with only
                            // the base set of properties the helper knows.
                            this.MigrateSelectAndSortProperties(mc, mvc, ov, nv);
                        }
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
                    "SelectedLicenseOptions",
                    new MigrateVariableContext()
                    {
                        OldName = "SelectedLicenseOptions",
                        NewName = "FormLicenseOptions",
                        OldDisplayName = "License options",
                        MigrateVariable = MigrateLicenseAction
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
            };
        }
    }
}
