/*
 * Enumerations used by the replication wizard: its working mode, whether optional data migration
 * is skipped or follows a rule, and identifiers for its pages.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.Replication
{
    public enum WizardWorkingMode
    {
        ChangeHighAvailabilityMode,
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
        Mode,
        Connection,
        State,
        DataMigration,
        Confirm,
        Progress,
        KeyImport,
        Finish
    }
}
