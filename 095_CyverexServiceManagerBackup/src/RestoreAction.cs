/*
 * Runs a restore job step by converting the job's restore configuration into restore parameters
 * and handing them to the restore service. It returns the service's action result unchanged.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class RestoreAction : Cyverex.ServiceManager.Jobs.Contracts.IJobAction
    {
        private readonly IRestoreService restoreService;

        public RestoreAction(IRestoreService restoreService)
        {
            this.restoreService = restoreService;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var config = context.GetConfig<restoreActionConfig>();
            // A missing configuration throws here before any restore parameters are built.
            EnsureArg.IsNotNull(config);

            // Only the items, rollback time, Azure sync flag and deleted-children flag are passed
            // on; the context is also given to the service.
            var actionParams = new RestoreActionParameters
            {
                Items = config.items,
                RollbackTime = config.rollbackTime,
                RunAzureSync = config.runAzureSync,
                RestoreDeletedChildren = config.restoreDeletedChildren
            };
            var result = await restoreService.RestoreItemsAsync(context, actionParams);

            return result;
        }
    }
}
