/*
 * Maps the variables of an older enforce-license rule onto the newer rule's variables without
 * defining any conversion of its own. InitMigrators replaces the inherited variableMigrators
 * table, keyed case-insensitively by old variable name, and each entry pairs the new variable name
 * and old display label with the delegate that writes into the new rule's variable list.
 * Conversions come from MigratorHelpers or from inherited members such as MigrateLicenseAction and
 * MigrateMsolPostFilter. Six attribute filters share the FormCMDFilter target and differ only in
 * the property name passed to MigrateMsolStartsWithFilter. Four old settings carry neither a new
 * name nor a delegate.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using static Cyverex.PolicyManager.MigrateRules.RuleMigratorBase;

namespace Cyverex.PolicyManager.MigrateRules
{
  /// <summary>
  /// Sealed subclass of LicenseRuleMigrator whose only override is the table setup; it declares no
  /// fields and no helpers, so what happens to each old variable rests entirely on the delegates
  /// bound in the table below and on the inherited members they call.
  /// </summary>
  internal sealed class Office365UsersEnforceLicenseMigrator : LicenseRuleMigrator
  {
    /// <summary>
    /// None of migrateContext, oldRule or newRule is read here; each lambda gets its own context,
    /// old variable and new variable list as arguments when it is invoked, so nothing from this
    /// call is captured and the table could be built the same way for any rule pair.
    /// </summary>
    protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
    {
      // Renames include FormEnabledFilter to FormUserState, FormFilter to FormPostFilter and
      // FormUnlicensedUsersOnly to FormOnlyLicensedUsers, each through its own converter.
      // FormTitleFilter, FormDepartmentFilter, FormCityFilter, FormStateFilter, FormCountryFilter
      // and FormUsageLocationFilter name FormCMDFilter, as does the FormCMDFilter entry, passing
      // jobTitle, department, city, state, country and usageLocation, so seven old variables point
      // at one new variable. FormSelectProperties passes AdditionalProperties, while FormSort
      // passes null for both extra arguments. The entries with null NewName and null delegate are
      // FormStopIfChangesDetected, SelectedLicenseMethod, FormPrecedenceList and
      // FormCyverexStopActionOnError. A repeated key, even in other case, makes the initializer's
      // Add throw.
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
            MigrateVariable = new MigrateVariable(MigratorHelpers.MigrateFormEnabledFilter)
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
          "FormUnlicensedUsersOnly",
          new MigrateVariableContext
          {
            OldName = "FormUnlicensedUsersOnly",
            NewName = "FormOnlyLicensedUsers",
            OldDisplayName = "Only users who are not assigned a license",
            MigrateVariable = new MigrateVariable(MigrateUnlicensedUsersOnly)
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
          "SelectedLicenseOptions",
          new MigrateVariableContext
          {
            OldName = "SelectedLicenseOptions",
            NewName = "FormLicenseOptions",
            OldDisplayName = "License options",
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

  }
}
