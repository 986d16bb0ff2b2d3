/*
 * Builds one raise-RID-pool command from the action's configured increment and runs it through the
 * AgentAction base, returning the command's result.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    /// <summary>
    /// Holds no state of its own; the constructor only passes the logger and services on to the
    /// base.
    /// </summary>
    public sealed class RaiseRidPoolAction : AgentAction
    {
        #region Construction

        public RaiseRidPoolAction(
            ILog logger,
            IRequestService requestService,
            IAgentTaskService agentTaskService, IAnnotationHelper annotationHelper) : base(logger, agentTaskService, requestService)
        {
        }
        #endregion Construction

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<raiseRidPoolActionConfig>();
            // A missing config fails here, before anything is logged or sent.
            EnsureArg.IsNotNull(actionConfig);

            Logger.Info($"Starting the rid pool raise action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            // The increment is copied unchanged from configuration, with no range check in this
            // method.
            var command = new raiseRidPoolCommand() { ridIncrementValue = actionConfig.ridIncrementValue };

            // The command result is read as a plain agent action result.
            return await ExecuteCommandAsync<agentActionResult>(context, command);
        }
    }
}
