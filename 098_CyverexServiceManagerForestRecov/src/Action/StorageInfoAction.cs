/*
 * Asks the agent for information about a local file storage used for backups. The storage is
 * looked up through the request service by the object path in the configuration, and its path
 * becomes backupStoragePath in the command. A missing path or a null lookup result raises
 * NotFoundException before any command is sent. Otherwise the command runs through the base
 * class's ExecuteCommandAsync, typed as a storage info result.
 */
namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.ForestRecovery.Contracts;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
    using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
    using EnsureThat;
    using log4net;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines an action for the storage info.
    /// </summary>
    public sealed class StorageInfoAction : AgentAction
    {
        /// <summary>
        /// Kept here as well as passed to the base class, so ExecuteAsync can resolve the storage
        /// object.
        /// </summary>
        private readonly IRequestService requestService;

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageInfoAction"/> class.
        /// </summary>
        /// <param name="logger">A logger.</param>
        /// <param name="requestService">A reqeust service.</param>
        /// <param name="agentTaskService">A agent task service.</param>
        public StorageInfoAction(
            ILog logger, 
            IRequestService requestService,
            IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
            this.requestService = requestService;
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // checking arguments
            var actionConfig = context.GetConfig<storageInfoActionConfig>();
            _ = EnsureArg.IsNotNull(actionConfig);

            Logger.Info("Starting the storage info action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // determine storage
            localFileStorage storage = null;
            // A null or empty objectPath skips the lookup and leaves storage null.
            if (!string.IsNullOrEmpty(actionConfig.storage?.objectPath))
            {
                // If the lookup returns null, the next check treats it the same as a missing path.
                storage = await requestService.TryGetAsync<localFileStorage>(actionConfig.storage?.objectPath);
            }

            if (storage is null)
            {
                throw new NotFoundException();
            }

            // preparing the command
            var command = new storageInfoCommand
            {
                backupStoragePath = storage.path
            };

            // executing the task
            var actionResult = await ExecuteCommandAsync<storageInfoActionResult>(
                context,
                command);

            if (actionResult.executionResult != executionResult.failure)
            {
                _ = actionResult.commandResult;
            }

            // The result is returned as is, including when executionResult is failure.
            return actionResult;
        }
    }
}
