/*
 * Moves a policy rule's query and action variables from an old rule to a new one through a table
 * of per-variable migrators, then migrates the rule's output section. Migrate creates fresh report
 * lists, lets the subclass's InitMigrators run, then calls InternalMigrate. MigrateVariables looks
 * each old variable up by id, ignoring case. It reports any variable without an entry or delegate
 * as not migrated, and keeps going when one variable throws. The protected helpers match the
 * MigrateVariable delegate, so a table entry can use them to copy a value as is, convert days to
 * hours, or invert a PowerShell boolean.
 */
using Cyverex.PolicyManager.Common;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal abstract class RuleMigratorBase
    {
        // the rule forms' parameters (query variables) the migrators carry over by name
        protected const string FormCMDFilter = nameof(FormCMDFilter);
        /// <summary>
        /// Each value comes from nameof, so it is the identifier's own text; for example,
        /// FormFilter holds "FormFilter".
        /// </summary>
        protected const string FormFilter = nameof(FormFilter);
        protected const string FormPostFilter = nameof(FormPostFilter);
        protected const string FormEnabledFilter = nameof(FormEnabledFilter);
        protected const string FormTitleFilter = nameof(FormTitleFilter);
        protected const string FormDepartmentFilter = nameof(FormDepartmentFilter);
        protected const string FormCityFilter = nameof(FormCityFilter);
        protected const string FormStateFilter = nameof(FormStateFilter);
        protected const string FormCountryFilter = nameof(FormCountryFilter);
        protected const string FormUsageLocationFilter = nameof(FormUsageLocationFilter);
        protected const string FormSelectProperties = nameof(FormSelectProperties);
        protected const string FormSort = nameof(FormSort);
        protected const string FormMaxResults = nameof(FormMaxResults);

        /// <summary>Logs why a parameter is not migrated (the migrator step that refused it) and gives the exception back to be thrown.</summary>
        protected static Exception ErrorHelper(Exception exception, string step)
        {
            PolicyManagerWindowsService.GetLog().Trace(exception, "{0}: not migrated", step);
            return exception;
        }

        /// <summary>
        /// Runs on every Migrate call before any variable is processed, so whatever it puts into
        /// variableMigrators decides which old ids GetVariableMigrator can find.
        /// </summary>
        protected abstract void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule);

        /// <summary>
        /// With the base InternalMigrate, false comes only from a failed output-section step;
        /// variable failures go into the two lists and still return true.
        /// </summary>
        public bool Migrate(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            paramsNotMigrated = new List<string>();
            errors = new List<string>();

            InitMigrators(migrateContext, oldRule, newRule);

            return InternalMigrate(migrateContext, oldRule, ref newRule, paramsNotMigrated, errors);
        }

        /// <summary>
        /// Hook that runs after both variable lists are migrated and before the output section, so
        /// values it sets can overwrite migrated ones; the base does nothing.
        /// </summary>
        protected virtual void PreSetQueryVariablesOnNewRule(MigrateContext migrateContext, List<ExtSetVal> newVariables)
        {

        }

        protected virtual bool InternalMigrate(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, List<string> paramsNotMigrated, List<string> errors)
        {
            PolicyManagerWindowsService.GetLog().Trace("InternalMigrate: Migrate query vars>>");

            MigrateVariables(migrateContext, oldRule.QueryVarVals, newRule.QueryVarVals, paramsNotMigrated, errors);

            PolicyManagerWindowsService.GetLog().Trace("InternalMigrate: Migrate query vars<<");

            PolicyManagerWindowsService.GetLog().Trace("InternalMigrate: Migrate action vars>>");

            // Action variables go through the same migrator table and into the same two lists as
            // query variables.
            MigrateVariables(migrateContext, oldRule.ActionVarVals, newRule.ActionVarVals, paramsNotMigrated, errors);

            PolicyManagerWindowsService.GetLog().Trace("InternalMigrate: Migrate action vars<<");

            PolicyManagerWindowsService.GetLog().Trace("InternalMigrate: set new vars >>");

            PreSetQueryVariablesOnNewRule(migrateContext, newRule.QueryVarVals);

            PolicyManagerWindowsService.GetLog().Trace("InternalMigrate: set new vars <<");

            // migrate rule output part
            try
            {
                // The rule and both lists go by ref, so this call can replace them. The caller's
                // ref newRule sees any replacement it makes.
                MigrationManager.MigrateGenericRuleOutputSection(migrateContext, oldRule, ref newRule, ref paramsNotMigrated, ref errors);
            }
            catch (Exception ioEx)
            {
                PolicyManagerWindowsService.GetLog().Trace(ioEx, "InternalMigrate: Error");
                // Variables migrated above stay on newRule even though the method then returns
                // false.
                errors.Add(ioEx.Message);
                return false;
            }

            return true;
        }

        protected void MigrateVariables(MigrateContext migrateContext, List<ExtSetVal> oldVariables, List<ExtSetVal> newVariables, List<string> paramsNotMigrated, List<string> errors)
        {
            // A null list means nothing to migrate; an empty list simply runs the loop zero times.
            if (oldVariables == null)
            {
                PolicyManagerWindowsService.GetLog().Trace("MigrateVariables: No variables to migrate.");
                return;
            }

            foreach (var oldVar in oldVariables)
            {
                var varMigrator = GetVariableMigrator(oldVar);

                if (varMigrator == null || varMigrator.MigrateVariable == null)
                {
                    // If an entry exists but has no delegate, the report uses its display name;
                    // otherwise it uses the raw old id.
                    paramsNotMigrated.Add(varMigrator?.OldDisplayName ?? oldVar.Id);
                    continue;
                }

                try
                {
                    varMigrator.MigrateVariable(migrateContext, varMigrator, oldVar, newVariables);
                }
                catch (NotMigratedParamException ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace("NotMigratedParamException | MigrateVariables: Id: '{0}' Val: '{1}' Error: {2}", oldVar.Id, oldVar.Val, ex);
                    // With display name "Sort" and message "bad value", this gives "Sort. Details:
                    // bad value"; with a blank message, it gives "Sort." followed by that blank
                    // text.
                    paramsNotMigrated.Add(string.Format("{0}{2}{1}", varMigrator.OldDisplayName, ex.Message, string.IsNullOrWhiteSpace(ex.Message) ? "." : ". Details: "));
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Exception | MigrateVariables: Id: '{0}' Val: '{1}' Error: {2}", oldVar.Id, oldVar.Val, ex);
                    // Other exceptions record only their message, without the variable's name, and
                    // the loop moves on to the next variable.
                    errors.Add(ex.Message);
                }
            }
        }

        protected virtual MigrateVariableContext GetVariableMigrator(ExtSetVal oldVar)
        {
            if (oldVar == null)
            {
                return null;
            }

            MigrateVariableContext varMigrator = null;

            // The lookup ignores case because of the dictionary's comparer; a missing id leaves
            // varMigrator null.
            _ = variableMigrators.TryGetValue(oldVar.Id, out varMigrator);

            return varMigrator;
        }

        /// <summary>
        /// Looks for an existing target under NewName, and a newly created one takes NewName too.
        /// When the names differ, for example FormCMDFilter to FormADFilter, the added variable
        /// gets the new id.
        /// </summary>
        protected void MigrateVariableAsIs(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            // An existing target is matched by NewName, ignoring case, and its value is
            // overwritten rather than duplicated.
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));

            if (newVar == null)
            {
                // With no NewName, the added variable keeps the old id.
                newVar = new ExtSetVal() { Id = migrateVariableContext.NewName ?? oldVar.Id };
                newVariables.Add(newVar);
            }

            newVar.Val = oldVar.Val;
        }

        protected void MigrateDaysToHoursVariableAsIs(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));

            if (newVar == null)
            {
                newVar = new ExtSetVal() { Id = migrateVariableContext.NewName ?? oldVar.Id };
                newVariables.Add(newVar);
            }

            // A null or whitespace-only old value ends up as an empty string.
            var oldDays = string.Empty;
            if (!string.IsNullOrWhiteSpace(oldVar.Val))
            {
                oldDays = oldVar.Val;
                try
                {
                    // For example, "2" becomes "48". int.Parse also accepts surrounding
                    // whitespace, so " 2 " gives "48" too.
                    oldDays = (int.Parse(oldVar.Val) * 24).ToString();
                }
                catch (Exception)
                {
                    // Text that is not a plain integer, or that overflows int, is kept as a
                    // multiplication expression; for example, "$d" becomes "($d * 24)".
                    oldDays = $"({oldVar.Val} * 24)";
                }
            }

            newVar.Val = oldDays;
        }

        protected void MigratePsBoolInvert(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
        {
            var newVar = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));

            if (newVar == null)
            {
                // Unlike the other helpers, a newly added variable here takes the old id, not
                // NewName.
                newVar = new ExtSetVal() { Id = oldVar.Id };
                newVariables.Add(newVar);
            }

            if (MigratorHelpers.IsPsTrueValue(oldVar.Val))
            {
                newVar.Val = "$False";
            }
            else if (MigratorHelpers.IsPsFalseValue(oldVar.Val))
            {
                newVar.Val = "$True";
            }
            else
            {
                // Values that neither MigratorHelpers check accepts are copied unchanged.
                newVar.Val = oldVar.Val;
            }
        }

        /// <summary>
        /// Shared signature of the three helpers above, so any of them can be stored in a
        /// MigrateVariableContext.
        /// </summary>
        public delegate void MigrateVariable(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables);

        internal class MigrateVariableContext
        {
            public string OldName { get; set; }
            public string NewName { get; set; }
            public string OldDisplayName { get; set; }
            /// <summary>
            /// When null, the entry still supplies OldDisplayName for the not-migrated report.
            /// </summary>
            public MigrateVariable MigrateVariable { get; set; }
        }

        /// <summary>
        /// Keyed by old variable id, ignoring case. It is an instance field, so entries persist
        /// across Migrate calls on the same migrator.
        /// </summary>
        protected Dictionary<string, MigrateVariableContext> variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase);
    }
}
