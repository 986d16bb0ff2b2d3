/*
 * Declares the small enums for several dialog namespaces: connection types and working modes for
 * connecting, checked scope item kinds, CSV editor modes, a migration mode, command enablement
 * rules, account configuration wizard stages, and import sources, runbook templates and first-page
 * modes. Every member has an explicit value starting at zero, so each numeric value stays fixed
 * even if members are reordered.
 */
namespace Cyverex.PolicyManagerUI.Dialogs
{
    public enum ConnectionType
    {
        CurrentUser = 0,
        SpecifiedUser = 1,
        M365Account = 2,
    }

    public enum WorkingMode
    {
        SilentConnectPassword = 0,
        UserMode = 1,
        Replication = 2,
        ServiceSetup = 3,
    }
}

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    public enum CheckedScopeItemType
    {
        AdminUnit = 0,
        View = 1,
        Command = 2,
    }
}

namespace Cyverex.PolicyManagerUI.Dialogs.CsvEditor
{
    /// <summary>
    /// Internal, unlike the other enums here, so only this assembly can use it.
    /// </summary>
    internal enum AddRemoveColumnModeEnum
    {
        AddColumn = 0,
        RemoveColumn = 1,
    }

    public enum ViewCsvWorkingMode
    {
        EditExistingFile = 0,
        CreateNewFile = 1,
    }
}

namespace Cyverex.PolicyManagerUI.Dialogs.NewAdminUnitWizard
{
    public enum MigrateMode
    {
        Testing = 0,
        Migration = 1,
    }
}

namespace Cyverex.PolicyManagerUI.Dialogs.NewCustomWebAction
{
    public enum CommandEnabledEnum
    {
        EnableAlways = 0,
        EnableOnlyForOne = 1,
        EnableOnrOrMore = 2,
    }
}

namespace Cyverex.PolicyManagerUI.Dialogs.O365Credentials
{
    /// <summary>
    /// None is 0, so a field of this type that is never assigned starts at None.
    /// </summary>
    public enum O365AccountConfigWizardStage
    {
        None = 0,
        Confirmation = 1,
        Configuring = 2,
        ConfigureError = 3,
        ConfigureSuccess = 4,
    }
}

namespace Cyverex.PolicyManagerUI.Dialogs.PasswordPolicy
{
    public enum ImportSourceType
    {
        SqlDatabase = 0,
        TextFile = 1,
        OracleDatabase = 2,
    }

    /// <summary>
    /// Values run from 0 to 16 without gaps.
    /// </summary>
    public enum RunbookTemplateType
    {
        MSSecurity = 0,
        MSSecurityReport = 1,
        MSSecurityEnforce = 2,
        ProvisionHybrid = 3,
        ProvisionOnPrem = 4,
        Update = 5,
        Deprovision = 6,
        O365Provison = 7,
        O365Maintenance = 8,
        O365Deprovision = 9,
        SelfServRunbook = 10,
        SuspendRunbook = 11,
        SuspendRunbookReport = 12,
        SuspendRunbookAutomation = 13,
        LicensingHealthcheck = 14,
        LicensingHealthcheckReport = 15,
        LicensingHealthcheckAutomation = 16,
    }

    public enum WorkingFirstPageMode
    {
        AllColumns = 0,
        PlatformAndRules = 1,
        OnlyRulesColumn = 2,
    }
}
