/*
 * Declares backup password checks: one returns a bool for a backupSet, one asynchronously for a
 * backup id, and CheckBackupPassword returns nothing.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IBackupValidator
{
    bool ValidateBackupPassword(backupSet backup, string passphrase);
    Task<bool> ValidateBackupPassword(string backupId, string passphrase);
    void CheckBackupPassword(backupSet backup, string passphrase);
}
