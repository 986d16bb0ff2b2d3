/*
 * Runs a storage migration as a job action: it checks a target database, initializes its storage,
 * can copy every table, saves the new settings, and then either asks the service to restart or
 * raises a migration alert. ExecuteAsync reads the action config and hands the work to
 * MigrateAsync. When restart is set, the application stays in Migration mode while the work runs
 * and goes back to its earlier mode afterwards, even on failure or cancellation. Exceptions are
 * logged and rethrown to the caller.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Extensions;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Storage.Maintenance
{
  public sealed class MigrationAction : IJobAction
  {
    private readonly ILog logger;
    private readonly IStorageAlerts storageAlerts;
    private readonly IMigrationService migrationService;
    private readonly IRequestService requestService;
    private readonly IApplication application;
    private readonly IApplicationStateControl applicationStateControl;

    public MigrationAction(IApplication application, IApplicationStateControl applicationStateControl, IRequestService requestService,
        IMigrationService migrationService, IStorageAlerts storageAlerts, ILog logger)
    {
      this.storageAlerts = storageAlerts;
      this.migrationService = migrationService;
      this.requestService = requestService;
      this.logger = logger;

      this.application = application;
      this.applicationStateControl = applicationStateControl;
    }

    /// <summary>
    /// The result is failure when any error-severity message was reported during the run, even if
    /// MigrateAsync finished without throwing. Stats, idleRun and errors are left at their
    /// defaults.
    /// </summary>
    public async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
      var migrationConfig = context.GetConfig<migrationActionConfig>();
      EnsureArg.IsNotNull(migrationConfig);

      logger.Info("Starting the migration action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

      try
      {
        await MigrateAsync(context, migrationConfig);

        var execResult = await context.Messages.HasSeverityAsync(severity.error)
            ? executionResult.failure : executionResult.success;

        return new commonActionResult
        {
          id = context.ActionId,
          name = migrationConfig.name,
          executionResult = execResult,
          stats = default,
          idleRun = default,
          errors = default
        };
      }
      catch (Exception ex)
      {
        logger.Error("Failed to execute migration action.", ex);
        // A bare throw keeps the original stack trace for the caller.
        throw;
      }
    }

    private async Task MigrateAsync(IJobActionContext context, migrationActionConfig migrationConfig)
    {
      // The current mode is read before any mode switch, so the finally block can put it back.
      var orgMode = application.OperatingMode;
      var restart = migrationConfig.restart;
      if (restart)
      {
        await applicationStateControl.SetModeAsync(ApplicationOperatingMode.Migration);
      }

      // The exception is held here rather than left to propagate, so the finally block can restore
      // the operating mode before the error reaches the caller.
      Exception exception = null;
      try
      {
        await context.Messages.ReportAsync(Messages.Jobs_MigrationValidating);

        var checkResult = await migrationService.CheckAsync(migrationConfig.serverName, migrationConfig.databaseName,
            migrationConfig.databasePath, migrationConfig.userName, migrationConfig.password,
            migrationConfig.additionalParameters, false);

        logger.Info($"Target connection string: {checkResult.Settings?.ConnectionString.GetMaskedString()} " +
            $"DB exists: {checkResult.DatabaseExists} Version: {checkResult.Version} Owner: {checkResult.Owner}");

        // Copying data into a database that already has tables is refused as a conflict. Without
        // copyData, existing tables are accepted.
        if (checkResult.TablesExist && migrationConfig.copyData)
        {
          throw new ConflictException(Errors.Storage_DatabaseAlreadyInitialized);
        }

        // The owner is checked only when tables exist, an owner is recorded and ignoreOwner is
        // off. The comparison ignores case, so an owner of "SRV01" on machine "srv01" passes.
        if (!migrationConfig.ignoreOwner && checkResult.TablesExist && checkResult.Owner != null
            && !checkResult.Owner.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
          throw new BadRequestException(string.Format(Errors.Storage_DatabaseOwnerMismatch,
              migrationConfig.databaseName, checkResult.Owner));
        }

        // This is the last cancellation point before the target storage is changed.
        context.ThrowIfCancellationRequested();

        await context.Messages.ReportAsync(Messages.Jobs_MigrationInitStorage, migrationConfig.databaseName);

        await migrationService.InitStorageAsync(checkResult.Settings, true, false, false, restart);

        if (migrationConfig.copyData)
        {
          var total = checkResult.Tables.Length;
          for (int i = 0; i < total; i++)
          {
            // Cancellation is checked before each table, so a cancel stops the copy between tables
            // and not in the middle of one.
            context.ThrowIfCancellationRequested();

            var table = checkResult.Tables[i];
            await context.Messages.ReportAsync(Messages.Jobs_MigrationCopying, table.Name);
            if (restart)
            {
              // The state message counts from one; the first of five tables is shown as 1 of 5.
              await applicationStateControl.SetStateMessageAsync(Messages.Jobs_MigrationDataCopying, i + 1, total);
            }
            await migrationService
                .CopyTableAsync(checkResult.Settings, table, context.CancellationToken);
          }
        }

        // Settings are saved only after validation, initialization and any copying have all
        // succeeded, since an earlier exception skips this line.
        await migrationService.SaveSettingsAsync(checkResult.Settings);

        if (migrationConfig.restart)
        {
          logger.Info("Restarting the server");
          // The returned task is cast to Task<object> so it can be awaited.
          await (Task<object>) requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.ServiceSettings,
              "cyverex.graph.restartService"));

          // The service has been restarted, the following will not
          // be executed since the service is terminated before the service
          // role is initialized. The appropriate role should take care of
          // this as soon as they have been initialized (after the restart).
        }
        else
        {
          // Create an alert for "migration required"
          await storageAlerts.CreateMigrationAlertAsync();
        }
      }
      catch (Exception ex)
      {
        // Report the error!
        exception = ex;
      }
      finally
      {
        if (restart)
        {
          await applicationStateControl.SetModeAsync(orgMode);
        }
      }

      if (exception != null)
      {
        // Capture and Throw rethrow the stored exception with its original stack trace, after the
        // mode has been restored.
        ExceptionDispatchInfo.Capture(exception).Throw();
      }
    }
  }
}
