/*
 * Runs the Active Directory backup step of a job: it reads and checks its config, prepares a
 * backup request through the backup service, then creates the backup from that request. When the
 * same job also holds an enabled group policy backup action, objects whose category is
 * groupPolicyContainer are filtered out of this request.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using System.Linq;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class ActiveDirectoryBackupAction : IJobAction
    {
        private readonly IBackupService backupService;

        public ActiveDirectoryBackupAction(IBackupService backupService)
        {
            this.backupService = backupService;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            activeDirectoryBackupActionConfig config = context.GetConfig<activeDirectoryBackupActionConfig>();
            EnsureArg.IsNotNull(config);

            BackupRequest request;
            // Only the first group policy config in the job is checked. When none exists, or it is
            // disabled, the unfiltered request is prepared instead.
            var groupPolicyAction = context.JobContext.ActionConfigs.OfType<groupPolicyBackupActionConfig>().FirstOrDefault();
            if (groupPolicyAction is not null
                && !groupPolicyAction.disabled)
            {
                var filter = "objectCategory ne 'groupPolicyContainer'";
                request = await backupService.PrepareBackupAsync(context, config, filter);
            }
            else
            {
                request = await backupService.PrepareBackupAsync(context, config);
            }

            return await backupService.CreateBackupAsync(context, request);
        }
    }
}
