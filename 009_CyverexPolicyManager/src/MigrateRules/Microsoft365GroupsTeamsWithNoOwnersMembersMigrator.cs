/*
 * Moves an old Microsoft 365 group listing rule into the new rule form. Before migration it sets
 * FormGroupType to MS365Group, and both FormNumberOfMembersLE and FormNumberOfOwnersLE to "0", on
 * the new rule. InitMigrators maps six old variables: four are copied as-is, and two are folded
 * into one FormSelectProperties variable by the private helpers. The plain display list overwrites
 * that variable, while the statistics list is appended after a comma, so the final value depends
 * on which helper runs last. The pre-set step and both helpers find variables by case-insensitive
 * Id and create one when none exists.
 */
using Cyverex.PolicyManager.Common;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// Derives from RuleMigratorBase rather than LicenseRuleMigrator, and adds a pre-set step next
    /// to its table.
    /// </summary>
    internal sealed class Microsoft365GroupsTeamsWithNoOwnersMembersMigrator : RuleMigratorBase
    {
        /// <summary>
        /// Writes three fixed values into newVariables, each in its own block using the same
        /// find-or-create pattern. Any value those variables already held is overwritten.
        /// newVariables has to be non-null, since Add is called on it directly when no match is
        /// found.
        /// </summary>
        protected override void PreSetQueryVariablesOnNewRule(MigrateContext migrateContext, List<ExtSetVal> newVariables)
        {
            {
                var varName = "FormGroupType";
                var val = "MS365Group";
                // The OrdinalIgnoreCase comparison also matches an existing formgrouptype. If the
                // list holds duplicates, FirstOrDefault updates only the first one.
                var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));

                if (newVar == null)
                {
                    newVar = new ExtSetVal()
                    {
                        Id = varName
                    };

                    // ExtSetVal is a reference type (it is compared with null), so setting Val
                    // after Add still changes the item held in the list.
                    newVariables.Add(newVar);
                }

                newVar.Val = val;
            }

            {
                var varName = "FormNumberOfMembersLE";
                // The value is stored as the string "0", because variable values are text here.
                var val = "0";
                var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));

                if (newVar == null)
                {
                    newVar = new ExtSetVal()
                    {
                        Id = varName
                    };

                    newVariables.Add(newVar);
                }

                newVar.Val = val;
            }

            {
                var varName = "FormNumberOfOwnersLE";
                var val = "0";
                var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));

                if (newVar == null)
                {
                    newVar = new ExtSetVal()
                    {
                        Id = varName
                    };

                    newVariables.Add(newVar);
                }

                newVar.Val = val;
            }
        }

        protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
        {
            // The FormSelectProperties and FormSelectPropertiesOutputStats entries share the
            // target name FormSelectProperties. Both delegates write into that one new variable,
            // so their effects combine instead of producing two variables.
            this.variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "FormCMDFilter",
                    new MigrateVariableContext()
                    {
                        OldName = "FormCMDFilter",
                        NewName = "FormQueryFilter",
                        OldDisplayName = "Query criteria",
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
                        MigrateVariable = this.MigrateToDisplayPropertiesGroup
                    }
                },

                {
                    "FormSelectPropertiesOutputStats",
                    new MigrateVariableContext()
                    {
                        OldName = "FormSelectPropertiesOutputStats",
                        NewName = "FormSelectProperties",
                        OldDisplayName = "Statistics properties to display",
                        MigrateVariable = this.MigrateToDisplayPropertiesGroupStats
                    }
                },

                {
                    "FormFilter",
                    new MigrateVariableContext()
                    {
                        OldName = "FormFilter",
                        NewName = "FormFilter",
                        OldDisplayName = "Post-query filter",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormMaxResults",
                    new MigrateVariableContext()
                    {
                        OldName = "FormMaxResults",
                        NewName = "FormMaxResults",
                        OldDisplayName = "Limit result set",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },

                {
                    "FormInitializationScript",
                    new MigrateVariableContext()
                    {
                        OldName = "FormInitializationScript",
                        NewName = "FormInitializationScript",
                        OldDisplayName = "Initialization script",
                        MigrateVariable = MigrateVariableAsIs
                    }
                },
            };
        }

        /// <summary>
        /// Copies the old display list into the new FormSelectProperties, creating it if it is
        /// absent. The copy is unconditional: a null or blank old value replaces whatever the
        /// variable held. That includes statistics appended by MigrateToDisplayPropertiesGroupStats
        /// if that helper ran first.
        /// </summary>
        private void MigrateToDisplayPropertiesGroup(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            // The Trace markers [0] through [1000] tag each step, so the log shows how far the
            // method got.
            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroup)}] [0]");

            var varName = "FormSelectProperties";
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));

            if (newVar == null)
            {
                newVar = new ExtSetVal()
                {
                    Id = varName
                };

                newVariables.Add(newVar);
                PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroup)}] [1] new varName: {varName}");
            }

            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroup)}] [2] varName: {varName}, newVar.Val: {newVar.Val ?? "null"}");

            // oldVar may be null. Both reads then yield null, and the new variable's value becomes
            // null.
            var oldVarName = oldVar?.Id;
            var oldVarVal = oldVar?.Val;
            newVar.Val = oldVarVal;
            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroup)}] [3] oldVarName: {oldVarName}, oldVarVal: {oldVarVal ?? "null"}");

            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroup)}] [4] varName: {varName}, newVar.Val: {newVar.Val ?? "null"}");

            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroup)}] [1000]");
        }

        /// <summary>
        /// Merges the old statistics list into the same FormSelectProperties variable instead of
        /// replacing it.
        /// </summary>
        private void MigrateToDisplayPropertiesGroupStats(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroupStats)}] [0]");

            var varName = "FormSelectProperties";
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, varName));

            if (newVar == null)
            {
                newVar = new ExtSetVal()
                {
                    Id = varName
                };

                newVariables.Add(newVar);
                PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroupStats)}] [1] new varName: {varName}");
            }

            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroupStats)}] [2] varName: {varName}, newVar.Val: {newVar.Val ?? "null"}");

            var oldVarName = oldVar?.Id;
            var oldVarVal = oldVar?.Val;
            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroupStats)}] [3] oldVarName: {oldVarName}, oldVarVal: {oldVarVal ?? "null"}");

            // Worked case: a new value of "DisplayName,Mail" and an old value of "MemberCount"
            // give "DisplayName,Mail,MemberCount". If the old value is null, empty or whitespace,
            // the new value stays as it was, even when that is null.
            if (!string.IsNullOrWhiteSpace(newVar.Val) && !string.IsNullOrWhiteSpace(oldVarVal))
            {
                // Nothing is trimmed or de-duplicated: "Name" plus "Name" gives "Name,Name", and
                // spaces around either part are kept.
                newVar.Val = $"{newVar.Val},{oldVarVal}";
            }
            else if (!string.IsNullOrWhiteSpace(oldVarVal))
            {
                // Reached only when the new value is blank and the old one is not. A
                // whitespace-only new value is therefore replaced, not kept.
                newVar.Val = oldVarVal;
            }

            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroupStats)}] [4] varName: {varName}, newVar.Val: {newVar.Val ?? "null"}");

            PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateToDisplayPropertiesGroupStats)}] [1000]");
        }
    }
}
