/*
 * Gathers one static entry point per pair of old and new policy rule types. Each entry point
 * builds the migrator class matched to its pair and hands the whole call to it. Every procedure
 * has the same signature: a MigrateContext, the old PSQueryPolicyRule, the new rule by ref, and
 * two out lists, one for parameters left behind and one for errors. Because the signatures are
 * identical, any procedure fits one delegate type and can be picked per rule pair. No procedure
 * here inspects the rules or fills the lists itself; the result, the new rule and both lists all
 * come from the migrator's Migrate.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.QueryEngine;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>
    /// Holds no state: every procedure builds its own migrator, so nothing carries over from one
    /// rule's migration to the next.
    /// </summary>
    internal static class MigrationsProcedures
    {
        #region AD_EnforceLicense
        /// <summary>
        /// Migrate receives newRule by ref, so if the migrator sets a different instance there, the
        /// caller sees that instance after this returns.
        /// </summary>
        internal static bool ADUsersEnforceLicense_NewADUsersEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            // A fresh migrator per call; instances are never cached or shared between calls.
            var migrator = new AdUsersEnforceLicenseMigrator();
            // Returns Migrate's bool unchanged, and the two lists are whatever Migrate assigns,
            // since it must set both out parameters before returning.
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        /// <summary>
        /// Four procedures end in NewM365UsersEnforceLicense, and each builds a different migrator
        /// class, so that one suffix is reached through four separate sets of logic.
        /// </summary>
        internal static bool Office365UsersEnforceLicense_NewM365UsersEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersEnforceLicenseMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }
        #endregion

        #region O365_EnforceLicense

        /// <summary>
        /// Shares the NewADGroupsEnforceLicense suffix with the procedure that builds
        /// Office365UsersChangeSelectedLicenseOptionsByAdGroup further down.
        /// </summary>
        internal static bool ADGroupsEnforceLicense_NewADGroupsEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new AdGroupsEnforceLicenseMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        /// <summary>
        /// The migrator built here fills its variable table in InitMigrators; that table decides
        /// which old variables are renamed, converted or given no new name.
        /// </summary>
        internal static bool Office365GroupsEnforceLicense_NewM365GroupsEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365GroupsEnforceLicenseMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        /// <summary>
        /// The class built here has no Migrator suffix in its name, but it is called exactly like
        /// the others, through Migrate with the same five arguments.
        /// </summary>
        internal static bool Office365UsersChangeSelectedLicenseOptions_NewM365UsersEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersChangeSelectedLicenseOptions();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365UsersChangeSelectedLicenseOptionsByAdGroup_NewADGroupsEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersChangeSelectedLicenseOptionsByAdGroup();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        /// <summary>
        /// Like its neighbours, it adds nothing between construction and Migrate, so any change for
        /// this rule pair belongs in the migrator class.
        /// </summary>
        internal static bool Office365UsersLicensePlanChangeCostModelingEnforce_NewM365UsersEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersLicensePlanChangeCostModelingEnforceMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365RevokeDisabledUsersLicenses_NewM365UsersEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365RevokeDisabledUsersLicensesMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        #endregion

        #region Exchange_EnforceLicense
        /// <summary>
        /// The only procedure in this class whose suffix names mailboxes; it follows the same
        /// construct-then-delegate pattern.
        /// </summary>
        internal static bool RemoteLinkedMailboxesEnforceLicense_NewRemoteLinkedMailboxesEnforceLicense(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new RemoteLinkedMailboxesEnforceLicenseMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }
        #endregion

        #region AD_Microsoft365Licenses

        /// <summary>
        /// Builds AdUsersOffice365LicensesMigrator, the only AD-prefixed migrator whose procedure
        /// suffix is ADUsersMicrosoft365Licenses.
        /// </summary>
        internal static bool ADUsersOffice365Licenses_ADUsersMicrosoft365Licenses(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new AdUsersOffice365LicensesMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        #endregion

        #region M365_Microsoft365UsersLicenses

        /// <summary>
        /// First of seven procedures ending in Microsoft365UsersLicenses; each wraps its own
        /// migrator, so changing one source rule's migration leaves the other six untouched.
        /// </summary>
        internal static bool Office365GuestsLicensesAssigned_Microsoft365UsersLicenses(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365GuestsLicensesAssignedMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365LicensesUser_Microsoft365UsersLicenses(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365LicensesUserMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365SharedMailboxesLicenses_Microsoft365UsersLicenses(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365SharedMailboxesLicensesMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365UsersLicenseNotSet_Microsoft365UsersLicenses(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersLicenseNotSetMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365UsersLicenseTypeEmailAddress_Microsoft365UsersLicenses(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersLicenseTypeEmailAddressMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        /// <summary>
        /// Both the procedure and its migrator keep the long CostModelingPlanOptionsUser name, so a
        /// search on either one finds the other.
        /// </summary>
        internal static bool Office365UsersLicensePlanChangeCostModelingPlanOptionsUser_Microsoft365UsersLicenses(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersLicensePlanChangeCostModelingPlanOptionsUserMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365LicensesUserSettings_Microsoft365UsersLicenses(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365LicensesUserSettingsMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }
        #endregion

        #region O365_Microsoft365Users

        /// <summary>
        /// Builds Office365UsersReportMigrator, whose name does not repeat the procedure's first
        /// part; searching for the procedure name alone will not find the class.
        /// </summary>
        internal static bool Office365Users_Microsoft365Users(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersReportMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365UsersRecentlyCreated_Microsoft365Users(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UsersRecentlyCreatedMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool Office365Guests_Microsoft365Users(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365UserGuestsMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }
        #endregion

        #region O365_Microsoft365GroupsMembers

        /// <summary>
        /// First of three procedures ending in Microsoft365GroupsMembers, each delegating to its
        /// own migrator.
        /// </summary>
        internal static bool Office365GroupMembersDistributionSecurity_Microsoft365GroupsMembers(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Office365GroupMembersDistributionSecurityMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        internal static bool MicrosoftTeamsMembers_Microsoft365GroupsMembers(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new MicrosoftTeamsMembersMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        /// <summary>
        /// The last entry point in this class; any new rule pair needs another procedure of this
        /// same shape.
        /// </summary>
        internal static bool Microsoft365GroupsTeamsWithNoOwnersMembers_Microsoft365GroupsMembers(MigrateContext migrateContext, PSQueryPolicyRule oldRule, ref PSQueryPolicyRule newRule, out List<string> paramsNotMigrated, out List<string> errors)
        {
            var migrator = new Microsoft365GroupsTeamsWithNoOwnersMembersMigrator();
            return migrator.Migrate(migrateContext, oldRule, ref newRule, out paramsNotMigrated, out errors);
        }

        #endregion
    }
}
