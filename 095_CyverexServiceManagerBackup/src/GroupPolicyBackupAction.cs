/*
 * Runs the group policy backup step: reads the action's groupPolicyBackupActionConfig, requires it
 * to be present, prepares a backup request from it and creates the backup.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class GroupPolicyBackupAction : IJobAction
    {
        private readonly IBackupService backupService;

        public GroupPolicyBackupAction(IBackupService backupService)
        {
            this.backupService = backupService;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            groupPolicyBackupActionConfig config = context.GetConfig<groupPolicyBackupActionConfig>();
            EnsureArg.IsNotNull(config);
            // Uses the same prepare-then-create path through the backup service as the other
            // backup actions; only the config type passed differs.
            BackupRequest request = await backupService.PrepareBackupAsync(context, config);
            return await backupService.CreateBackupAsync(context, request);
        }
    }
}
