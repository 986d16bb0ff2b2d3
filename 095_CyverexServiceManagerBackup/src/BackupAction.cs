/*
 * Runs a generic backup step: reads the action's backupActionConfig and requires it to be present.
 * It prepares a backup request from that config and passes the request to the backup service to
 * create the backup.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class BackupAction : IJobAction
    {
        private readonly IBackupService backupService;

        public BackupAction(IBackupService backupService)
        {
            this.backupService = backupService;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            backupActionConfig config = context.GetConfig<backupActionConfig>();
            // A missing config throws here, before any request is prepared.
            EnsureArg.IsNotNull(config);
            BackupRequest request = await backupService.PrepareBackupAsync(context, config);
            return await backupService.CreateBackupAsync(context, request);
        }
    }
}
