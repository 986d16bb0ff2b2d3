/*
 * Declares the replication change wizard's working modes, whether optional data migration happens,
 * and its page identifiers, from the mode change page through to the role change finish page.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.Replication
{
    public enum WizardWorkingMode
    {
        ChangeReplicationRole,
        ConfigureDbConnection,
        PromoteSubscriberToPublisherRole
    }

    public enum OptionalDataMigrationMode
    {
        DontMigrate,
        MigrateByRule
    }

    public enum ChangeModeWizardPages
    {
        ReplicatiomModeChangePage,
        SpecifyDBConnectionParametersPage,
        PromoteToPublisher,
        DataMigrationPage,
        ChangeRoleConfirmationPage,
        ChangeProcessPage,
        ImportEncryptionKeyPage,
        RoleChangeFinishPage
    }
}
