/*
 * Extends the users-report migration for recently created users by adding one entry that renames
 * FormObjectAge to FormMaximumAccountAgeFilter and converts its value with
 * MigrateDaysToHoursVariableAsIs.
 */
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
   internal sealed class Office365UsersRecentlyCreatedMigrator : Office365UsersReportMigrator
   {
      protected override void InitMigrators(MigrateContext migrateContext, PSQueryPolicyRule oldRule, PSQueryPolicyRule newRule)
      {
         // The base table must be built first; the indexer below then adds or replaces the
         // FormObjectAge entry in it.
         base.InitMigrators(migrateContext, oldRule, newRule);

         this.variableMigrators["FormObjectAge"] = new MigrateVariableContext()
         {
            OldName = "FormObjectAge",
            NewName = "FormMaximumAccountAgeFilter",
            OldDisplayName = "Created in the previous number of days",
            MigrateVariable = this.MigrateDaysToHoursVariableAsIs
         };
      }
   }
}
