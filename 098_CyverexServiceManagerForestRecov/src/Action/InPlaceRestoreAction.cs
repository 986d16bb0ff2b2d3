/*
 * Builds an in-place restore command from the backup located by the job's most recent
 * access-backup action result. It then sends the command through the AgentAction base and returns
 * its typed result.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class InPlaceRestoreAction : AgentAction
    {
        public InPlaceRestoreAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService) : base(logger, agentTaskService, requestService)
        {
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<inPlaceRestoreActionConfig>();
            EnsureThat.EnsureArg.IsNotNull(actionConfig);
            Logger.Info("Starting the inplace restore action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // Only the last recorded access-backup result is used; earlier ones are ignored.
            var filePathBackup = context.JobContext.GetActionResults<accessBackupActionResult>().LastOrDefault();
            var resolvedPaths = filePathBackup?.resolvedFilePaths;
            // Falls back to the single backup file when no resolved paths exist.
            if ((resolvedPaths == null || !resolvedPaths.Any()) && !string.IsNullOrEmpty(filePathBackup?.backupFile))
            {
                resolvedPaths = new string[] { filePathBackup?.backupFile };
            }

            if (resolvedPaths == null || !resolvedPaths.Any())
            {
                // If neither source gives a path, the action stops here before any command is
                // sent.
                throw new Common.Contracts.Exceptions.NotFoundException(Resources.Errors.Forest_BackupNotFound);
            }

            var inplaceRestoreCommand = new inPlaceRestoreCommand
            {
                backupPath = resolvedPaths?.FirstOrDefault(),
                alternateBackupPath = resolvedPaths?.Skip(1).ToArray(),
                installationMediaPath = actionConfig.installationMediaPath,
                passphrase = filePathBackup.passphrase
            };

            return await ExecuteCommandAsync<inPlaceRestoreActionResult>(context, inplaceRestoreCommand);
        }
    }
}
