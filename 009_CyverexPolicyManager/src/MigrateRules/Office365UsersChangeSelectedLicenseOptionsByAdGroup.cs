/*
 * Migrates a legacy rule that changes license options for members of AD groups into the variables
 * of its newer form. InitMigrators fills variableMigrators, a table keyed by old variable id that
 * pairs each id with a new id and a handler. Entries whose NewName and MigrateVariable are both
 * null name no new variable and no handler. Most handlers are shared helpers such as
 * MigrateVariableAsIs. The two private handlers here do the specific work: MigrateServiceAction
 * turns the old license options into FormLicenseOptions and uses the rule's separate action
 * variable to choose Enable or Disable, and MigrateExcludeDisabled copies one old flag into two
 * new variables. Both handlers find or create their targets in the shared newVariables list, so an
 * entry that already exists under the same id is reused and overwritten instead of being
 * duplicated.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using static Cyverex.PolicyManager.MigrateRules.RuleMigratorBase;

namespace Cyverex.PolicyManager.MigrateRules
{
  /// <summary>
  /// Adds the variable table below and the two private handlers it points to on top of
  /// LicenseRuleMigrator.
  /// </summary>
  internal sealed class Office365UsersChangeSelectedLicenseOptionsByAdGroup : LicenseRuleMigrator
  {
    /// <summary>
    /// This is the id of the old rule's action variable. It appears in the table as a key with no
    /// new name and no handler, and MigrateServiceAction also searches for it in
    /// oldRule.ActionVarVals.
    /// </summary>
    private const string LicenseActionMethod = "LicenseOptionsActionsMethod";
    /// <summary>
    /// nameof makes the value the constant's own name, so the new variable id is exactly
    /// FormExcludeDisabledMs365Users; the next constant works the same way.
    /// </summary>
    private const string FormExcludeDisabledMs365Users = nameof(FormExcludeDisabledMs365Users);
    /// <summary>
    /// Also serves as the NewName of the FormFilterExcludeDisabled entry, and
    /// MigrateExcludeDisabled writes it as its second target.
    /// </summary>
    private const string FormExcludeDisabledAdUsers = nameof(FormExcludeDisabledAdUsers);

    /// <summary>
    /// oldRule is captured by the SelectedLicenseOptions lambda, so MigrateServiceAction can read
    /// the rule's action variables whenever that handler is later invoked.
    /// </summary>
    protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
    {
      // Keys compare ignoring case. FormSelectProperties and FormSort both go through
      // MigrateSelectAndSortProperties and differ only in their last two arguments:
      // AdditionalProperties with "Licenses", against null with null.
      variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
      {
        #region Similar
        {
          "FormGroupDN",
          new MigrateVariableContext
          {
            OldName = "FormGroupDN",
            NewName = "FormIncludeGroupDN",
            OldDisplayName = "Include AD group members",
            MigrateVariable = new MigrateVariable(MigrateVariableAsIs)
          }
        },
        {
          "FormExcludeGroupDN",
          new MigrateVariableContext
          {
            OldName = "FormExcludeGroupDN",
            NewName = "FormExcludeGroupDN",
            OldDisplayName = "Exclude AD group members",
            MigrateVariable = new MigrateVariable(MigrateVariableAsIs)
          }
        },
        {
          "FormFilterExcludeDisabled",
          new MigrateVariableContext
          {
            OldName = "FormFilterExcludeDisabled",
            NewName = FormExcludeDisabledAdUsers,
            OldDisplayName = "Exclude disabled users from hybrid mapping",
            MigrateVariable = new MigrateVariable(MigrateExcludeDisabled)
          }
        },
        {
          "FormMaxResults",
          new MigrateVariableContext
          {
            OldName = "FormMaxResults",
            NewName = "FormMaxResults",
            OldDisplayName = "Maximum number of users",
            MigrateVariable = new MigrateVariable(MigrateVariableAsIs)
          }
        },
        {
          "FormSelectProperties",
          new MigrateVariableContext
          {
            OldName = "FormSelectProperties",
            NewName = "FormSelectProperties",
            OldDisplayName = "Properties to display",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigrateSelectAndSortProperties(migrateContext, migrateVariableContext, oldVar, newVariables, AdditionalProperties, "Licenses"))
          }
        },
        {
          "FormSort",
          new MigrateVariableContext
          {
            OldName = "FormSort",
            NewName = "FormSort",
            OldDisplayName = "Sort by",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigrateSelectAndSortProperties(migrateContext, migrateVariableContext, oldVar, newVariables, null, null))
          }
        },
        #endregion
        {
          LicenseActionMethod,
          new MigrateVariableContext
          {
            OldName = LicenseActionMethod,
            NewName = null,
            OldDisplayName = "Action",
            MigrateVariable = null
          }
        },
        {
          "FormStopIfChangesDetected",
          new MigrateVariableContext
          {
            OldName = "FormStopIfChangesDetected",
            NewName = null,
            OldDisplayName = "Stop rule if tenant licensing change detected",
            MigrateVariable = null
          }
        },
        {
          "SelectedLicenseOptions",
          new MigrateVariableContext
          {
            OldName = "SelectedLicenseOptions",
            NewName = "FormLicenseOptions",
            OldDisplayName = "License options",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigrateServiceAction(oldRule, migrateContext,migrateVariableContext, oldVar, newVariables))
          }
        },
        {
          "SelectedLicenseMethod",
          new MigrateVariableContext
          {
            OldName = "SelectedLicenseMethod",
            NewName = null,
            OldDisplayName = "License update order",
            MigrateVariable = null
          }
        },
        {
          "FormPrecedenceList",
          new MigrateVariableContext
          {
            OldName = "FormPrecedenceList",
            NewName = null,
            OldDisplayName = "Enforce license precedence (Advanced)",
            MigrateVariable = null
          }
        },
        {
           "FormCyverexStopActionOnError",
           new MigrateVariableContext
           {
             OldName = "FormCyverexStopActionOnError",
             NewName = null,
             OldDisplayName = "Stop rule if errors exceed",
             MigrateVariable = null
           }
         }        
      };
    }

    /// <summary>
    /// The new entry's Val becomes ChangeServicesMigrator's output for the old options string. The
    /// direction does not come from oldVar; it comes from the rule's separate action variable.
    /// </summary>
    private void MigrateServiceAction(PSQueryPolicyRule oldRule, MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
    {
      // The lookup and a new entry both use NewName, so a later call finds the entry it made here.
      // If newVariables is null, the lookup is skipped and Add
      // throws.
      var var = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
      if (var == null)
        newVariables.Add(var = new ExtSetVal
        {
          Id = migrateVariableContext.NewName
        });


      // opType is null when oldRule, its ActionVarVals or the action variable is missing. That
      // case falls through to the throw below, as does any value other than "0" or "1".
      var opType = oldRule?.ActionVarVals?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, LicenseActionMethod));
      Common.Model.ServiceItemAction action;
      // The match is an exact string comparison: "0" selects Enable and "1" selects Disable, so a
      // value such as " 1" with a space matches neither.
      if (opType?.Val == "0") action = Common.Model.ServiceItemAction.Enable;
      else if (opType?.Val == "1") action = Common.Model.ServiceItemAction.Disable;
      else
      {
        // nameof logs the identifier LicenseActionMethod, not the variable id it holds. When this
        // throws, the entry added above stays in newVariables without a value.
        PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateServiceAction)}] {nameof(LicenseActionMethod)}");
        throw new NotMigratedParamException(string.Empty);
      }
      
      // The migrator takes both the legacy and the modern license cache from migrateContext,
      // together with the action chosen above.
      var configFileRootNode = GetLegacyLicenseCache(migrateContext);
      var licenseCache = GetModernLicenseCache(migrateContext);
      var migrator = new ChangeServicesMigrator(configFileRootNode, licenseCache, action);
      var newVal = migrator.Migrate(oldVar.Val);

      // Replaces any value FormLicenseOptions already had.
      var.Val = newVal;
    }

    /// <summary>
    /// Ignores NewName and writes to the two constant ids instead. For example, an old Val of
    /// "True" leaves both FormExcludeDisabledMs365Users and FormExcludeDisabledAdUsers at "True".
    /// </summary>
    private void MigrateExcludeDisabled(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
    {
      var var = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormExcludeDisabledMs365Users));
      // If newVariables is null, the ?. lookup yields null and Add throws here, so the ?. in the
      // second lookup is never reached in that case.
      if (var == null)
        newVariables.Add(var = new ExtSetVal
        {
          Id = FormExcludeDisabledMs365Users
        });

      var.Val = oldVar.Val;

      var = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, FormExcludeDisabledAdUsers));
      if (var == null)
        newVariables.Add(var = new ExtSetVal
        {
          Id = FormExcludeDisabledAdUsers
        });

      var.Val = oldVar.Val;
    }
  }
}
