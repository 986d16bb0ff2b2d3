/*
 * Migrates a guest-user report with the users-report variable table, and overrides the new-rule
 * preset hook so that FormUserTypeFilter is Guest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.MigrateRules
{
    internal sealed class Office365UserGuestsMigrator : Office365UsersReportMigrator
    {
        protected override void PreSetQueryVariablesOnNewRule(MigrateContext migrateContext, List<ExtSetVal> newVariables)
        {
            // Need to set value of variable to Guest
            var newVar = newVariables != null ? newVariables.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, "FormUserTypeFilter")) : null;
            if (newVar == null)
            {
                newVar = new ExtSetVal() { Id = "FormUserTypeFilter" };
                newVariables.Add(newVar);
            }

            // Overwrites any value already present, so the user-type filter is Guest whatever it
            // held before.
            newVar.Val = "Guest";
        }
    }
}
