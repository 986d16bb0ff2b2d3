/*
 * Backup runs in two calls: the prepare call builds a BackupRequest from the job context and
 * config, and the create call consumes it.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IBackupService
{
    Task<BackupRequest> PrepareBackupAsync(IJobActionContext context, backupActionConfig config, string additionalFilter = null);
    Task<backupActionResult> CreateBackupAsync(IJobActionContext context, BackupRequest request);
}
