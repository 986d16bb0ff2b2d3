/*
 * Turns a legacy rule's user filters and license settings into the variables of its newer form.
 * InitMigrators maps each old variable id, ignoring case, to a new id and a handler. Seven old
 * ids, the display-name filter and six attribute filters, all target FormCMDFilter, so their
 * results meet in one new variable through shared MigratorHelpers methods. Two private handlers
 * are defined here: MigrateFormEnabledFilter translates the account status keyword into a code,
 * and MigrateSelectedLicenseOptions rewrites the current-license filter using the modern license
 * cache. Each handler first finds or creates its target entry in the shared newVariables list by
 * NewName, then sets that entry's value.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using static Cyverex.PolicyManager.MigrateRules.RuleMigratorBase;

namespace Cyverex.PolicyManager.MigrateRules
{
  /// <summary>
  /// Shares its base class with the AD group rule; the differences are all in the table and the
  /// handlers below.
  /// </summary>
  internal sealed class Office365UsersLicensePlanChangeCostModelingEnforceMigrator : LicenseRuleMigrator
  {
    /// <summary>
    /// The body uses none of the three parameters directly; each lambda receives its own context
    /// and variables when it is invoked.
    /// </summary>
    protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
    {
      // Old ids are matched ignoring case. FormCMDFilter uses MigrateMsolFormCMDFilter, while
      // Title, Department, City, State, Country and UsageLocation each call
      // MigrateMsolStartsWithFilter with jobTitle, department, city, state, country or
      // usageLocation. Here SelectedLicenseOptions becomes FormLicenseFilter, and the separate
      // SelectedLicenseOptionsEnforce becomes FormLicenseOptions through MigrateLicenseAction. The
      // entries for stop on change, stop on errors, update order and precedence have a null
      // NewName and a null handler, so they name no new target.
      variableMigrators = new Dictionary<string, MigrateVariableContext>(StringComparer.OrdinalIgnoreCase)
      {
        #region Similar
        {
          "FormEnabledFilter",
          new MigrateVariableContext
          {
            OldName = "FormEnabledFilter",
            NewName = "FormUserState",
            OldDisplayName = "Account status",
            MigrateVariable = new MigrateVariable(MigrateFormEnabledFilter)
          }
        },
        {
          "SelectedLicenseOptions",
          new MigrateVariableContext
          {
            OldName = "SelectedLicenseOptions",
            NewName = "FormLicenseFilter",
            OldDisplayName = "Current License",
            MigrateVariable = new MigrateVariable(MigrateSelectedLicenseOptions)
          }
        },
        {
          "FormCMDFilter",
          new MigrateVariableContext
          {
            OldName = "FormCMDFilter",
            NewName = "FormCMDFilter",
            OldDisplayName = "Display Name/Email starts with",
            MigrateVariable = new MigrateVariable(MigratorHelpers.MigrateMsolFormCMDFilter)
          }
        },
        {
          "FormTitleFilter",
          new MigrateVariableContext
          {
            OldName = "FormTitleFilter",
            NewName = "FormCMDFilter",
            OldDisplayName = "Filter by Title",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigratorHelpers.MigrateMsolStartsWithFilter("jobTitle", migrateContext, migrateVariableContext, oldVar, newVariables))
          }
        },
        {
          "FormDepartmentFilter",
          new MigrateVariableContext
          {
            OldName = "FormDepartmentFilter",
            NewName = "FormCMDFilter",
            OldDisplayName = "Filter by Department",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigratorHelpers.MigrateMsolStartsWithFilter("department", migrateContext, migrateVariableContext, oldVar, newVariables))
          }
        },
        {
          "FormCityFilter",
          new MigrateVariableContext
          {
            OldName = "FormCityFilter",
            NewName = "FormCMDFilter",
            OldDisplayName = "Filter by City",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigratorHelpers.MigrateMsolStartsWithFilter("city", migrateContext, migrateVariableContext, oldVar, newVariables))
          }
        },
        {
          "FormStateFilter",
          new MigrateVariableContext
          {
            OldName = "FormStateFilter",
            NewName = "FormCMDFilter",
            OldDisplayName = "Filter by State",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigratorHelpers.MigrateMsolStartsWithFilter("state", migrateContext, migrateVariableContext, oldVar, newVariables))
          }
        },
        {
          "FormCountryFilter",
          new MigrateVariableContext
          {
            OldName = "FormCountryFilter",
            NewName = "FormCMDFilter",
            OldDisplayName = "Filter by Country",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigratorHelpers.MigrateMsolStartsWithFilter("country", migrateContext, migrateVariableContext, oldVar, newVariables))
          }
        },
        {
          "FormUsageLocationFilter",
          new MigrateVariableContext
          {
            OldName = "FormUsageLocationFilter",
            NewName = "FormCMDFilter",
            OldDisplayName = "Filter by Usage Location",
            MigrateVariable = new MigrateVariable((migrateContext, migrateVariableContext, oldVar, newVariables)
              => MigratorHelpers.MigrateMsolStartsWithFilter("usageLocation", migrateContext, migrateVariableContext, oldVar, newVariables))
          }
        },
        {
          "FormFilter",
          new MigrateVariableContext
          {
            OldName = "FormFilter",
            NewName = "FormPostFilter",
            OldDisplayName = "Filter",
            MigrateVariable = new MigrateVariable(MigrateMsolPostFilter)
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
              => MigrateSelectAndSortProperties(migrateContext, migrateVariableContext, oldVar, newVariables, AdditionalProperties, null))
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
        {
          "FormMaxResults",
          new MigrateVariableContext
          {
            OldName = "FormMaxResults",
            NewName = "FormMaxResults",
            OldDisplayName = "Limit query for Office 365",
            MigrateVariable = new MigrateVariable(MigrateVariableAsIs)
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
        #endregion
        {
           "FormCyverexStopActionOnError",
           new MigrateVariableContext
           {
             OldName = "FormCyverexStopActionOnError",
             NewName = null,
             OldDisplayName = "Stop rule if errors exceed",
             MigrateVariable = null
           }
         },
        
        {
          "SelectedLicenseOptionsEnforce",
          new MigrateVariableContext
          {
            OldName = "SelectedLicenseOptionsEnforce",
            NewName = "FormLicenseOptions",
            OldDisplayName = "Enforce License options",
            MigrateVariable = new MigrateVariable(MigrateLicenseAction)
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
        }        
      };
    }

    /// <summary>
    /// Maps the old account status keyword to the new FormUserState value. For example, an old Val
    /// of "enabledonly" matches EnabledOnly because the comparisons ignore case, so the result is
    /// "1".
    /// </summary>
    private void MigrateFormEnabledFilter(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
    {
      // The entry is found and created under NewName.
      // A null newVariables makes Add throw.
      var var = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
      if (var == null)
        newVariables.Add(var = new ExtSetVal
        {
          Id = migrateVariableContext.NewName
        });

      // OrdinalIgnoreCase.Equals treats null as equal only to null, so a null old value matches
      // none of the three keywords and ends in the throw below.
      if (StringComparer.OrdinalIgnoreCase.Equals("All", oldVar.Val))
      {
        // For all users, the new variable holds the literal text ($null), not an empty or missing
        // value.
        var.Val = "($null)";
      }
      else if (StringComparer.OrdinalIgnoreCase.Equals("EnabledOnly", oldVar.Val))
      {
        // EnabledOnly becomes the code "1", and DisabledOnly below becomes "2".
        var.Val = "1";
      }
      else if (StringComparer.OrdinalIgnoreCase.Equals("DisabledOnly", oldVar.Val))
      {
        var.Val = "2";
      }
      else
      {
        // Any other keyword, such as " All" with a leading space, is logged with only the method
        // name and rejected with an empty message. The FormUserState entry added above then stays
        // in newVariables without a value.
        PolicyManagerWindowsService.GetLog().Trace($"[{nameof(MigrateFormEnabledFilter)}]");
        throw new NotMigratedParamException(string.Empty);
      }
    }

    /// <summary>
    /// Converts the old current-license selection into the new FormLicenseFilter value. Unlike
    /// MigrateServiceAction in the AD group rule, it needs no action and no legacy cache; only the
    /// modern license cache goes to LicenseFilterMigrator.
    /// </summary>
    private void MigrateSelectedLicenseOptions(MigrateContext migrateContext, MigrateVariableContext migrateVariableContext, ExtSetVal oldVar, List<ExtSetVal> newVariables)
    {
      // The same find-or-create pattern as above: it looks up and adds under
      // NewName.
      var var = newVariables?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, migrateVariableContext.NewName));
      if (var == null)
        newVariables.Add(var = new ExtSetVal
        {
          Id = migrateVariableContext.NewName
        });

      // The cache is fetched from migrateContext on every call. oldVar.Val is passed as it is, so
      // LicenseFilterMigrator decides what happens to a null or empty value.
      var migrator = new LicenseFilterMigrator(GetModernLicenseCache(migrateContext));
      var newVal = migrator.Migrate(oldVar.Val);
      // Replaces any value that the entry already held.
      var.Val = newVal;
    }
  }
}
