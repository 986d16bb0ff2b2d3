/*
 * Declares reads that turn a backupSet into a DomainController, a Forest or its unpacked
 * backupSetMetadata, with the Forest also obtainable asynchronously by forest name.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IBackupMetadata
{
    DomainController GetControllerInfo(backupSet backup);

    Task<Forest> GetForestInfoAsync(backupSet backup);

    /// <summary>
    /// pointInTime is nullable, so callers may pass null instead of a time.
    /// </summary>
    Task<Forest> GetForestInfoAsync(string forestName, DateTime? pointInTime);

    Forest GetForestFromBackup(backupSet backup);

    backupSetMetadata UnpackBackupMetadata(backupSet backup);
}
