/*
 * Translates old rule variable values into the form their renamed counterparts expect during rule
 * migration. Each migrate method finds the target variable in newVariables by the new name,
 * ignoring case, and appends a fresh one if none exists. The enabled filter gets a numeric code.
 * The two Msol filters parse any condition XML already stored in the target, add a group of
 * "-like" prefix conditions and write the XML back, so several old variables mapped to one new
 * name accumulate their groups. The three Ps checks recognise PowerShell literals, bare or in
 * parentheses.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.QueryEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal static class MigratorHelpers
    {
        /// <summary>
        /// Comparison is ordinal and case-insensitive, so "$NULL" and "($Null)" both match, while
        /// null or " $null" with a space does not.
        /// </summary>
        internal static bool IsPsNullValue(string val)
        {
            return StringComparer.OrdinalIgnoreCase.Equals("$null", val) ||
                   StringComparer.OrdinalIgnoreCase.Equals("($null)", val);
        }

        internal static bool IsPsTrueValue(string val)
        {
            return StringComparer.OrdinalIgnoreCase.Equals("$true", val) ||
                   StringComparer.OrdinalIgnoreCase.Equals("($true)", val);
        }

        internal static bool IsPsFalseValue(string val)
        {
            return StringComparer.OrdinalIgnoreCase.Equals("$false", val) ||
                   StringComparer.OrdinalIgnoreCase.Equals("($false)", val);
        }

        internal static void MigrateFormEnabledFilter(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));

            if (newVar == null)
            {
                // A variable created here takes the new name, so a later lookup by the new name
                // finds it.
                newVar = new ExtSetVal() { Id = migrateVariableContext.NewName };
                newVariables.Add(newVar);
            }

            var oldValue = oldVar.Val;

            // Only these two spellings, in any case, are translated: "EnabledOnly" becomes "1" and
            // "DisabledOnly" becomes "2". Any other old value leaves newVar.Val as it was, so a
            // variable created above keeps its default value.
            if (StringComparer.OrdinalIgnoreCase.Equals("EnabledOnly", oldValue))
            {
                newVar.Val = "1";
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("DisabledOnly", oldValue))
            {
                newVar.Val = "2";
            }
        }

        /// <summary>
        /// Turns a free-text search into three conditions linked with Or, one each for
        /// UserPrincipalName, DisplayName and mail, added together as one group. For example, an
        /// old value of "jo" yields the pattern "jo*" on each field.
        /// </summary>
        internal static void MigrateMsolFormCMDFilter(MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            var oldValue = oldVar.Val;

            // A blank old value returns before any lookup, so no target variable is created for
            // it.
            if (String.IsNullOrWhiteSpace(oldValue))
            {
                return;
            }

            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));

            if (newVar == null)
            {
                // Seeding "$null" makes the check below start an empty holder instead of parsing.
                newVar = new ExtSetVal() { Id = migrateVariableContext.NewName, Val = "$null" };
                newVariables.Add(newVar);
            }

            // Existing XML is parsed so groups written by earlier migrations into the same
            // variable are kept. A blank or $null value starts empty.
            var newConditionsObject = String.IsNullOrWhiteSpace(newVar.Val) || MigratorHelpers.IsPsNullValue(newVar.Val) ?
                                        new ConditionObjectHolder() :
                                        ConditionObjectHolder.FromXml(newVar.Val);

            newConditionsObject.AddAndGroup(
                new ConditionItem() { Id = Guid.NewGuid(), Field = "UserPrincipalName", FieldManualValue = "UserPrincipalName", LinkWithNext = LinkType.Or, Operator = "-like", Value = oldValue + "*" },
                new ConditionItem() { Id = Guid.NewGuid(), Field = "DisplayName", FieldManualValue = "DisplayName", LinkWithNext = LinkType.Or, Operator = "-like", Value = oldValue + "*" },
                new ConditionItem() { Id = Guid.NewGuid(), Field = "mail", FieldManualValue = "mail", LinkWithNext = LinkType.Or, Operator = "-like", Value = oldValue + "*" }
            );

            newVar.Val = newConditionsObject.ToXml();
        }

        /// <summary>
        /// Same flow as the search migration, but with a single condition on the given attribute,
        /// such as attrName "Department" and old value "Sales" giving Department -like "Sales*".
        /// </summary>
        internal static void MigrateMsolStartsWithFilter(string attrName, MigrateContext migrateContext, RuleMigratorBase.MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            var oldValue = oldVar.Val;

            if (String.IsNullOrWhiteSpace(oldValue))
            {
                return;
            }

            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));

            if (newVar == null)
            {
                newVar = new ExtSetVal() { Id = migrateVariableContext.NewName, Val = "$null" };
                newVariables.Add(newVar);
            }

            var newConditionsObject = String.IsNullOrWhiteSpace(newVar.Val) || MigratorHelpers.IsPsNullValue(newVar.Val) ?
                                        new ConditionObjectHolder() :
                                        ConditionObjectHolder.FromXml(newVar.Val);

            newConditionsObject.AddAndGroup(
                new ConditionItem() { Id = Guid.NewGuid(), Field = attrName, FieldManualValue = attrName, LinkWithNext = LinkType.And, Operator = "-like", Value = oldValue + "*" }
            );

            newVar.Val = newConditionsObject.ToXml();
        }
    }
}
