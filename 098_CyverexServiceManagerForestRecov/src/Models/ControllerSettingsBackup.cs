/*
 * Holds controller recovery settings with a selected and a previous backup set, and flags when the
 * two differ.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.ForestRecovery.Models
{
    public class ControllerSettingsBackup
    {
        public restoreFromBackupFRDCSettings Settings { get; set; }
        public backupSet Selected { get; set; }
        public backupSet Previous { get; set; }
        /// <summary>
        /// Backup IDs are compared ignoring case; both missing counts as unchanged, and only one
        /// missing counts as changed.
        /// </summary>
        public bool IsChanged => string.Compare(Selected?.backupId, Previous?.backupId, StringComparison.OrdinalIgnoreCase) != 0;
    }
}
