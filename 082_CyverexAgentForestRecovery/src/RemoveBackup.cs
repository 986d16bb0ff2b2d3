/*
 * Deletes the listed backups from a storage path, then returns that path's storage information,
 * read after the deletion. The workflow context must carry a non-empty BackupStoragePath and a
 * non-null BackupIds collection. An empty collection skips the delete, but the storage info is
 * still returned.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using EnsureThat;
using log4net;

namespace Cyverex.Agent.ForestRecovery
{
    public class RemoveBackup : AgentAction
    {
        private readonly IStorageService storageService;

        public RemoveBackup(IStorageService storageService)
        {
            this.storageService = storageService;
        }

        public override AgentOp AgentOp => AgentOp.DeleteBackups;

        public override IEnumerable<string> ArgumentNames => new string[]
        {
            nameof(WorkflowContext.BackupStoragePath),
            nameof(WorkflowContext.BackupIds),
        };

        public override string Name => Resources.Actions.ActionName_RemoveBackup;

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;

            // EnsureArg throws if the path is null or empty, so the code below can use it
            // directly.
            EnsureArg.IsNotEmpty(ctx!.BackupStoragePath, nameof(ctx.BackupStoragePath));
            EnsureArg.IsNotNull(ctx.BackupIds, nameof(ctx.BackupIds));

            string[]? results = null;

            if (ctx.BackupIds?.Any() == true)
            {
                results = await storageService.DeleteBackupsAsync(ctx.BackupStoragePath, ctx.BackupIds);
            }

            // The storage info is fetched only after any delete call has completed. Its second
            // argument is passed as true.
            return new RemoveBackupsResult(await storageService.GetStorageInfoAsync(ctx.BackupStoragePath, true));
        }
    }
}
