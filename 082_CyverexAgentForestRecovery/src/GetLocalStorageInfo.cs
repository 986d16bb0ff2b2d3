/*
 * Asks the storage service for information about the storage at the workflow's backup storage path
 * and returns it wrapped in a StorageInfoResult. Unlike the other actions here, its constructor
 * takes only the storage service and passes no logger to the base class.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using Cyverex.Agent.ForestRecovery.Storage;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery
{
    /// <summary>
    /// Checks if storage system will be ok for DC-Recovery scenario.
    /// </summary>
    public class GetLocalStorageInfo : AgentAction
    {
        private readonly IStorageService storageService;

        #region AgentAction Members

        /// <summary>
        /// Calls the base class's parameterless constructor, so no ILog is supplied.
        /// </summary>
        public GetLocalStorageInfo(IStorageService storageService)
        {
            this.storageService = storageService;
        }

        /// <summary>
        /// The workflow must supply BackupStoragePath before this action runs.
        /// </summary>
        public override IEnumerable<string> ArgumentNames => new string[] { nameof(WorkflowContext.BackupStoragePath) };

        public override AgentOp AgentOp => AgentOp.GetLocalStorageInfo;

        public override string Name => Resources.Actions.ActionName_GetLocalStorageInfo;

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            WorkflowContext ctx = (parameters as WorkflowContext)!;

            // The path is passed along with true as the second argument. Whatever checking happens
            // is done inside the storage service.
            Contracts.Models.LocalStorageInfo storageInfo = await storageService.GetStorageInfoAsync(ctx.BackupStoragePath, true);

            // The storage info is returned as is, and no progress message is reported.
            return new Contracts.StorageInfoResult(storageInfo);
        }

        #endregion AgentAction Members
    }
}
