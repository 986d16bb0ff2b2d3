/*
 * Declares asynchronous queries that each return one backupSet, chosen by controller, domain or
 * forest name, optionally narrowed by storage type and by a point in time.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using StorageType = Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement.storageType;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IForestBackupLookup
{
    /// <summary>
    /// storageType is optional here, but the point-in-time overloads below require it to be passed,
    /// even as null.
    /// </summary>
    Task<backupSet> GetLatestBackupAsync(string dcName, StorageType? storageType = null);

    Task<backupSet> GetLatestBackupBeforePointAsync(string dcName, StorageType? storageType, DateTime pointInTime);

    Task<backupSet> GetLatestBackupAfterPointAsync(string dcName, StorageType? storageType, DateTime pointInTime);

    Task<backupSet> GetForestBackupAsync(string forestName, DateTime pointInTime);

    Task<backupSet> GetLatestForestBackupAsync(string forestName);

    Task<backupSet> GetDomainBackupAsync(string domainName, DateTime? pointInTime = null);

    /// <summary>
    /// This overload picks by a networkOnly flag alone, with no controller, domain or forest name.
    /// </summary>
    Task<backupSet> GetLatestBackupAsync(bool networkOnly);
}
