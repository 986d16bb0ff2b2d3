/*
 * Defines activity-name constants for account provisioning, kept in one nested Provisioning class.
 * The values cover the configuration lifecycle, import and export steps, escrow, quarantine and
 * rule actions, and other code reads them as const strings.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AccountProvisioningActivity
    {
        public static class Provisioning
        {
            public const string AddProvisioningConfiguration = "Add provisioning configuration";
            public const string DeleteProvisioningConfiguration = "Delete provisioning configuration";
            /// <summary>
            /// The slash is part of each value, and the two enable values differ only in restart
            /// versus start, so each one names a separate activity.
            /// </summary>
            public const string DisablepauseProvisioningConfiguration = "Disable/pause provisioning configuration";
            public const string EnablerestartProvisioningConfiguration = "Enable/restart provisioning configuration";
            public const string EnablestartProvisioningConfiguration = "Enable/start provisioning configuration";
            public const string Export = "Export";
            public const string Import = "Import";
            public const string Other = "Other";
            public const string ProcessEscrow = "Process escrow";
            public const string Quarantine = "Quarantine";
            public const string SynchronizationRuleAction = "Synchronization rule action";
            public const string UpdateAttributeMappingsOrScope = "Update attribute mappings or scope";
            public const string UpdateProvisioningSettingOrCredentials = "Update provisioning setting or credentials";
            public const string UserProvisioning = "User Provisioning";
        }

    }
}
