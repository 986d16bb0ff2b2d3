/*
 * Result of registering a backup: the backupSet and whether it already existed.
 */
namespace Cyverex.ServiceManager.Storage.Management.Models
{
    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

    public class BackupRegistrationResult
    {
        public backupSet Backup { get; set; }

        public bool AlreadyExists { get; set; }
    }
}
