/*
 * Job action that checks whether the database's used space has reached its threshold. If it has,
 * the action reports a warning with the current used size and the maximum size and marks itself as
 * failed. Both the execution-condition check and the execution itself skip the work while the
 * application is in maintenance mode, unless the action config allows running then.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using log4net;
using executionError = Cyverex.ServiceManager.Schema.Contracts.Models.executionError;

namespace Cyverex.ServiceManager.Storage.Maintenance
{
    public sealed class HealthCheckAction : IJobAction
    {
        private readonly ILog logger;
        private readonly IDatabaseMetadata databaseMetadata;
        private readonly IApplication application;
        private readonly IDatabaseHealth databaseHealth;

        public HealthCheckAction(
            IDatabaseMetadata databaseMetadata,
            IDatabaseHealth databaseHealth,
            IApplication application,
            ILog logger)
        {
            this.databaseMetadata = databaseMetadata;
            this.databaseHealth = databaseHealth;
            this.logger = logger;
            this.application = application;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            storageHealthActionConfig actionCfg = context.GetConfig<storageHealthActionConfig>();
            // Execution needs the config for the maintenance flag and the result name, so a
            // missing config stops the action here with an argument exception.
            EnsureThat.EnsureArg.IsNotNull(actionCfg);

            // Repeats the gate from CheckExecuteConditionsAsync, so a direct call during
            // maintenance returns success without touching the database.
            if (!actionCfg.executeInMaintenanceMode && this.application.IsMaintenance)
            {
                return context.AllocateResult<commonActionResult>(
                    executionResult.success,
                    false);
            }

            this.logger.Info("Starting the storage health check action. Job: " + context.JobContext.JobInstanceId
                + " Action: " + context.ActionId);

            try
            {
                bool thresholdExceeded = await this.databaseHealth.CheckSpaceReachedThresholdAsync();
                // Sizes are read only when the threshold is exceeded, because they are needed just
                // for the warning text.
                if (thresholdExceeded)
                {
                    DatabaseSize currentSize = await this.databaseMetadata.GetDatabaseSizeAsync();
                    long thresholdSize = await this.databaseMetadata.GetMaxDatabaseSizeAsync();
                    await context.Messages.ReportWarningAsync(
                        Messages.Storage_SizeThresholdWarning,
                        currentSize.RowsUsed.FormatSize(),
                        thresholdSize.FormatSize());
                }

                // Exceeding the threshold yields a failure result without throwing; errors stay
                // null in both outcomes.
                return new commonActionResult
                {
                    id = context.ActionId,
                    name = actionCfg.name,
                    executionResult = thresholdExceeded ? executionResult.failure : executionResult.success,
                    idleRun = false,
                    errors = null
                };
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown, so the failure is not turned into a
                // result.
                this.logger.Error("Failed to perform health check action.", e);
                throw;
            }
        }

        public Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
        {
            var actionCfg = context.GetConfig<storageHealthActionConfig>();
            this.logger.Info("Checking the DB health check action exec conditions. Mode: "
                + $"{this.application.OperatingMode}");

            // Returns true when the config allows maintenance-mode execution or the application is
            // not in maintenance. The flag false with maintenance on gives false; every other
            // combination gives true.
            return Task.FromResult(actionCfg.executeInMaintenanceMode || !this.application.IsMaintenance);
        }
    }
}
