/*
 * Defines how each variable of an old remote-mailbox license rule is carried into the new rule.
 * InitMigrators replaces the variableMigrators table on every Migrate call, keyed
 * case-insensitively by old variable Id. RuleMigratorBase.MigrateVariables looks up that table and
 * calls the matching entry's delegate with the old variable and the new rule's variable list. Most
 * entries copy the value unchanged under the same or a new name. MigrateExcludeDisabled fans one
 * old flag out to two new variables, and entries with a null delegate copy nothing.
 */
using Cyverex.PolicyManager.Common;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    // Remote Mailboxes
    internal sealed class RemoteLinkedMailboxesEnforceLicenseMigrator : LicenseRuleMigrator
    {
        /// <summary>
        /// Used both as key and as new name, so the hours value is copied under the same Id by
        /// MigrateVariableAsIs, without the days-to-hours conversion that
        /// MigrateDaysToHoursVariableAsIs would apply.
        /// </summary>
        private const string FormHoursAgo = "FormHoursAgo";

        /// <summary>
        /// Ids of the two new exclude-disabled variables. The AD one is also the NewName of the
        /// FormFilterExcludeDisabled entry, and MigrateExcludeDisabled writes both of them.
        /// </summary>
        private const string FormExcludeDisabledAdUsers = "FormExcludeDisabledAdUsers";
        private const string FormExcludeDisabledMs365Users = "FormExcludeDisabledMs365Users";

        /// <summary>
        /// The table is rebuilt on each call and reads neither rule passed in. It depends only on
        /// constants and on AdditionalProperties, which the FormSelectProperties lambda reads when
        /// it runs rather than when the table is built.
        /// </summary>
        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // Keys are old Ids; where NewName differs, the value is renamed, e.g. FormCMDFilter
            // goes to FormADFilter and FormFilter goes to FormMs365PostFilter. The four entries
            // with a null NewName and null MigrateVariable still carry an OldDisplayName, which
            // RuleMigratorBase.MigrateVariables adds to paramsNotMigrated when it meets such an
            // entry. FormSelectProperties and FormSort share MigrateSelectAndSortProperties; only
            // the former passes AdditionalProperties.
            variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "FormScope" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormScope",
                        NewName = "FormScope",
                        OldDisplayName = "Limit AD scope to this Domain or OU",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },
                {
                    "FormCMDFilter" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormCMDFilter",
                        NewName = "FormADFilter",
                        OldDisplayName = "AD query criteria",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },
                {
                    "ADFormFilter" ,
                    new MigrateVariableContext()
                    {
                        OldName = "ADFormFilter",
                        NewName = "FormAdPostFilter",
                        OldDisplayName = "Filter AD query results",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },
                {
                    "FormSelectProperties" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormSelectProperties",
                        NewName = "FormSelectProperties",
                        OldDisplayName = "Returned properties",
                        MigrateVariable = (mc, mvc, ov, nv) => { MigrateSelectAndSortProperties(mc, mvc, ov, nv, AdditionalProperties, null); }
                    }
                },
                {
                    "FormSort" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormSort",
                        NewName = "FormSort",
                        OldDisplayName = "Sort by",
                        MigrateVariable = (mc, mvc, ov, nv) => { MigrateSelectAndSortProperties(mc, mvc, ov, nv, null, null); }
                    }
                },
                {
                    FormHoursAgo ,
                    new MigrateVariableContext()
                    {
                        OldName = FormHoursAgo,
                        NewName = FormHoursAgo,
                        OldDisplayName = "Apply to users created in last hours",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },
                {
                    "FormFilterExcludeDisabled" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormFilterExcludeDisabled",
                        NewName = FormExcludeDisabledAdUsers,
                        OldDisplayName = "Exclude disabled users from hybrid mapping",
                        MigrateVariable = MigrateExcludeDisabled
                    }
                },
                {
                    "FormMaxResults" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormMaxResults",
                        NewName = "FormMaxResults",
                        OldDisplayName = "Maximum number of users",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },
                {
                    "FormFilter" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormFilter",
                        NewName = "FormMs365PostFilter",
                        OldDisplayName = "Filter Office 365 query results",
                        MigrateVariable = MigrateMsolPostFilter
                    }
                },
                {
                    "FormCyverexStopActionOnError" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormCyverexStopActionOnError",
                        NewName = null,
                        OldDisplayName = "Stop rule if errors exceed",
                        MigrateVariable = null // Nothing to do here | It is at rule root level
                    }
                },
                {
                    "FormInitializationScript" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormInitializationScript",
                        NewName = "FormInitializationScript",
                        OldDisplayName = "Script",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },
                {
                    "FormStopIfChangesDetected" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormStopIfChangesDetected",
                        NewName = null,
                        OldDisplayName = "Stop rule if tenant licensing change detected",
                        MigrateVariable = null // Nothing to do here | It is at rule root level
                    }
                },
                {
                    "SelectedLicenseOptions" ,
                    new MigrateVariableContext()
                    {
                        OldName = "SelectedLicenseOptions",
                        NewName = "FormLicenseOptions",
                        OldDisplayName = "License options",
                        MigrateVariable = MigrateLicenseAction
                    }
                },
                {
                    "SelectedLicenseMethod" ,
                    new MigrateVariableContext()
                    {
                        OldName = "SelectedLicenseMethod",
                        NewName = null,
                        OldDisplayName = "License update order",
                        MigrateVariable = null // Nothing to do here | It is at rule root level
                    }
                },
                {
                    "FormPrecedenceList" ,
                    new MigrateVariableContext()
                    {
                        OldName = "FormPrecedenceList",
                        NewName = null,
                        OldDisplayName = "Enforce license precedence (Advanced)",
                        MigrateVariable = null // Nothing to do here | It is at rule root level
                    }
                },
                {
                    "UsageLocationMode" ,
                    new MigrateVariableContext()
                    {
                        OldName = "UsageLocationMode",
                        NewName = "UsageLocationMode",
                        OldDisplayName = "Change UsageLocation only if not set",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },
                {
                    "UsageLocation" ,
                    new MigrateVariableContext()
                    {
                        OldName = "UsageLocation",
                        NewName = "UsageLocation",
                        OldDisplayName = "Usage Location",
                        MigrateVariable = MigrateVariableAsIs
                    }
                }
            };
        }

        /// <summary>
        /// Splits the single old exclude-disabled flag into an Ms365-side and an AD-side variable,
        /// giving both the old value. Each target is found by Id ignoring case and appended only if
        /// missing, so a second run updates the entries instead of duplicating them.
        /// </summary>
        private void MigrateExcludeDisabled(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            // The Ms365 variable is written first, although this entry's NewName in the table is
            // the AD id; this delegate reads the target Ids from the constants, not from
            // migrateVariableContext.NewName.
            var entraSideExcludeVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormExcludeDisabledMs365Users));

            if (entraSideExcludeVar == null)
            {
                entraSideExcludeVar = new ExtSetVal() { Id = FormExcludeDisabledMs365Users };
                newVariables.Add(entraSideExcludeVar);
            }

            // Both targets receive the same Val string, e.g. an old "$True" makes both new
            // variables "$True".
            entraSideExcludeVar.Val = oldVar.Val;

            var localSideExcludeVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormExcludeDisabledAdUsers));

            if (localSideExcludeVar == null)
            {
                localSideExcludeVar = new ExtSetVal() { Id = FormExcludeDisabledAdUsers };
                newVariables.Add(localSideExcludeVar);
            }

            // The AD-side lookup runs after the Ms365 variable may have been appended; because the
            // Ids differ, the two lookups never resolve to the same entry.
            localSideExcludeVar.Val = oldVar.Val;
        }
    }
}
