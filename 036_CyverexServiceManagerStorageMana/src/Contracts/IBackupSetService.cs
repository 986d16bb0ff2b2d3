/*
 * Declares the contract for tracking backup sets. A backup, or a copy of one, is registered
 * against a file storage, and instances are looked up by backup id and storage id. It also lists
 * the copies of a backup and removes registrations or all backups of a storage. Registration
 * returns a BackupRegistrationResult, whose AlreadyExists flag separates a new record from an
 * existing one.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
    using Cyverex.ServiceManager.Storage.Management.Models;

    using backupSetMetadata = Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery.backupSetMetadata;
    using platformHost = Cyverex.ServiceManager.Schema.Contracts.Models.Agents.managedHost;

    public interface IBackupSetService
    {
        Task DeleteBackupsAsync(string storageId);

        Task<BackupRegistrationResult> RegisterAsync(backupSetMetadata metadata, platformHost host, fileStorage storage, string passphrase);

        /// <summary>
        /// A copy is registered from an existing backupSet, so no host or passphrase is passed.
        /// </summary>
        Task<BackupRegistrationResult> RegisterCopyAsync(backupSet sourcebackup, backupSetMetadata targetMeta, fileStorage storage);

        Task<backupSet> GetStorageCopyAsync(string backupId, string storageId);

        Task<IEnumerable<backupSet>> GetCopiesAsync(backupSet backup);

        Task<backupSet> GetCloudInstanceAsync(string backupSetId);

        Task<backupSet> GetInstanceAsync(string backupId, string storageId);

        Task UnregisterBackupAsync(string backupId);

        Task<IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery.persistentDomainController>> GetBackupMetaAsync(string backupId);
    }
}
