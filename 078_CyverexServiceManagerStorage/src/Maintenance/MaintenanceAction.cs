/*
 * Runs a storage maintenance job step that optionally compacts the database and then rebuilds or
 * reorganizes fragmented indexes, but only while the application is in maintenance mode, returning
 * counters for the work done. ExecuteAsync wraps RunMaintenanceAsync, turns any exception it
 * throws into a failure result, and can then restart the application in normal mode. Before each
 * long step, GetCommandTimeout gives the seconds left of the configured maximum duration. Its
 * int.MinValue marker means that budget is spent, so the rest of the work is skipped with a
 * warning. CompleteAsync suppresses the alert that RunMaintenanceAsync raises.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using log4net;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Maintenance;

public sealed class MaintenanceAction : IJobAction
{
  
  private readonly ILog logger;
  private readonly IRequestService requestService;
  private readonly IDatabaseMaintainer maintainer;
  private readonly IDatabaseSchema databaseschema;
  private readonly IStorageAlerts maintenanceAlert;
  private readonly IDatabaseMetadata databaseMetadata;
  private readonly IApplication application;
  private readonly IApplicationService applicationService;
  private readonly IApplicationStateControl applicationStateControl;


  public MaintenanceAction(IDatabaseMaintainer maintainer,
    IDatabaseMetadata databaseMetadata, 
    IStorageAlerts maintenanceAlert, 
    IDatabaseSchema databaseschema,
    IRequestService requestService,
    IApplication application,
    IApplicationService applicationService,
    IApplicationStateControl applicationStateControl,
    ILog logger)
  {
    this.requestService = requestService;
    this.maintainer = maintainer;
    this.databaseschema = databaseschema;
    this.databaseMetadata = databaseMetadata;
    this.maintenanceAlert = maintenanceAlert;
    this.application = application;
    this.applicationService = applicationService;
    this.applicationStateControl = applicationStateControl;
    this.logger = logger;
  }

  public async Task<actionResult> ExecuteAsync(IJobActionContext context)
  {
    var actionCfg = context.GetConfig<maintenanceActionConfig>();

    // This check sits outside the try block, so a missing config propagates to the caller instead
    // of becoming a failure result.
    EnsureThat.EnsureArg.IsNotNull(actionCfg);

    actionResult result;
    try
    {
      result = await RunMaintenanceAsync(context, actionCfg);
    }
    catch (Exception e)
    {
      
      // Any exception from RunMaintenanceAsync becomes a failure result here, so the optional
      // restart below still runs.
      logger.Warn("Storage maintenance failed", e);
      var err = new commonActionResult
      {
        id = context.ActionId,
        name = actionCfg.name,
        executionResult = executionResult.failure,
        idleRun = false,
        errors = e.ToExecutionErrors()
      };

      result = err;
    }

    // The restart runs whether maintenance succeeded, failed or was skipped, and it is awaited
    // before the result is returned; if the restart throws, the result is not returned.
    if (actionCfg.restartServiceOnCompletion)
    {
      await applicationService.RestartAsync(ApplicationOperatingMode.Normal);
    }

    return result;
  }

  private async Task<actionResult> RunMaintenanceAsync(IJobActionContext context, 
    maintenanceActionConfig actionCfg)
  {
    // Outside maintenance mode the action succeeds without doing anything;
    // CheckExecuteConditionsAsync tests the same flag.
    if (!application.IsMaintenance)
    {
      return context.AllocateResult<commonActionResult>(executionResult.success);
    }

    
    logger.Info($"Starting the maintenance action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
    
    try
    {
      var settings = await requestService.GetAsync<storageSettings>(GraphPath.StorageSettings);
      
      // The size is captured before any work so the deallocated-space counter can compare it with
      // the size after indexing.
      var initialSize = await databaseMetadata.GetDatabaseSizeAsync(null);

      // Log an event started.
      await context.Messages.LogEventAsync(null, settings, EventLogId.RunningStorageMaintenance,null, null,
        new object[]
        {
          databaseMetadata.ServerInstance, databaseMetadata.DatabaseName, initialSize.RowsUsed.FormatSize()
        });
      
      await databaseMetadata.CheckOwnerAsync();
      
      // Create and push maintenance alert
      await maintenanceAlert.CreateMaintenanceAlertAsync(context.JobContext.JobInstanceId);

      // Compact storage if used space percentage is above the threshold.
      if (actionCfg.databaseShrinkUsedSpacePercentage != 0 )
      {
        // A threshold of 0 disables compaction. The comparison is strict: with a threshold of 70,
        // 85 percent used triggers a shrink and exactly 70 does not.
        var percents = await databaseMetadata.GetUsedSpacePercentageAsync();
        if (percents > actionCfg.databaseShrinkUsedSpacePercentage)
        {
          logger.Warn($"Maintenance: DB shrink threshold {actionCfg.databaseShrinkUsedSpacePercentage} Used percents: {percents}");
          var commandTimeout = GetCommandTimeout(context);
          // int.MinValue means the maximum duration has already passed, so compaction is skipped
          // with a warning rather than started.
          if (commandTimeout == int.MinValue)
          {
            await context.Messages.ReportWarningAsync(Messages.Storage_MaintenanceMaxDurationExceeded);
          }
          else
          {
            await ShrinkStorageAsync(context, commandTimeout);
            // ShrinkStorageAsync swallows its own errors, so this check is where a cancellation
            // requested during compaction ends the run.
            context.ThrowIfCancellationRequested();
          }
        }
      }

      // Reorganize / Rebuild indexes if needed
      var rebuilt = new integerStatsCounter {name = CounterName.IndexesRebuilt};
      var reorganized = new integerStatsCounter {name = CounterName.IndexesReorganized};

      var indexes = await databaseschema.GetIndexesAsync();

      foreach (var index in indexes)
      {
        context.ThrowIfCancellationRequested();
        
        // Array.IndexOf supplies the zero-based position of the current index for the progress
        // message.
        await applicationStateControl.SetStateMessageAsync(Messages.Storage_IndexOptimization, Array.IndexOf(indexes, index),indexes.Length);

        // The remaining budget is recomputed for each index, so it shrinks as work proceeds. Once
        // it is exceeded, the loop stops and later indexes are left untouched.
        var commandTimeout = GetCommandTimeout(context);
        
        if (commandTimeout == int.MinValue)
        {
          await context.Messages.ReportWarningAsync(Messages.Storage_MaintenanceMaxDurationExceeded);
          break;
        }
        
        // Rebuild wins over reorganize, and a 0 threshold disables that operation. With rebuild 30
        // and reorganize 10, fragmentation 40 rebuilds, 20 reorganizes and 5 does nothing.
        if (actionCfg.indexRebuildFragmentation != 0 && 
            index.Fragmentation > actionCfg.indexRebuildFragmentation)
        {
          // The helpers report failures as warnings and return false, so one failed index does not
          // stop the loop; only successes are counted.
          if (await RebuildIndexAsync(index, actionCfg.processInactiveSessions, context, commandTimeout))
          {
            rebuilt.value++;
          }
        }
        else if (actionCfg.indexReorganizationFragmentation != 0 &&
                 index.Fragmentation > actionCfg.indexReorganizationFragmentation)
        {
          
          if (await ReorganizeIndexAsync(index, context, commandTimeout))
          {
            reorganized.value++;
          }
        }
      }


      var result = new commonActionResult()
      {
        id = context.ActionId,
        name = actionCfg.name
      };

      // Counters are added only when non-zero, so an empty list later marks the run as idle.
      var counters = new List<statsCounter>();

      if (rebuilt.value > 0)
      {
        counters.Add(rebuilt);
      }

      if (reorganized.value > 0)
      {
        counters.Add(reorganized);
      }

      var deallocated = new textStatsCounter();
      var updatedStorageSize = await databaseMetadata.GetDatabaseSizeAsync(null);

      

      // Freed space is reported only when allocated size shrank: 10 GB before and 8 GB after
      // yields the 2 GB difference, formatted by FormatSize.
      if (updatedStorageSize.RowsAllocated < initialSize.RowsAllocated)
      {
        deallocated.name = CounterName.SpaceDeallocated;
        deallocated.value = (initialSize.RowsAllocated - updatedStorageSize.RowsAllocated).FormatSize();
        counters.Add(deallocated);
      }

      // Log an event completed.
      await context.Messages.ReportAsync(settings, Messages.Storage_MaintenanceCompleted,
        databaseMetadata.ServerInstance, databaseMetadata.DatabaseName, updatedStorageSize.RowsUsed.FormatSize());

      // Error-severity messages recorded on the context downgrade the outcome to a warning rather
      // than a failure.
      var hasErrors = await context.Messages.HasSeverityAsync(severity.error);

      result.executionResult = hasErrors ? executionResult.warning : executionResult.success;
      result.stats = counters.ToArray();
      result.idleRun = !counters.Any();
      result.errors = null;

      return result;
    }
    catch (Exception e)
    {
      // The exception is rethrown so ExecuteAsync builds the failure result.
      logger.Error("Failed to perform maintenance action.", e);
      throw;
    }
  }

  /// <summary>
  /// Suppresses the alert raised at the start of RunMaintenanceAsync; a failure is logged and
  /// rethrown to the caller.
  /// </summary>
  public async Task CompleteAsync(IJobActionContext context)
  {
     try
     {
       await maintenanceAlert.SuppressMaintenanceAlertAsync();
     }
     catch (Exception e)
     {
       logger.Warn($"Failed to suppress maintenance alert: {e.Message}");
       throw;
     }
  }

  public Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
  {
    logger.Info($"Checking the maintenance action exec conditions. Mode: {application.OperatingMode}");

    return Task.FromResult(application.IsMaintenance);
  }

  /// <summary>
  /// Compaction failures are reported as a warning and logged but not rethrown, so index
  /// maintenance still proceeds.
  /// </summary>
  private async Task ShrinkStorageAsync(IJobActionContext context, int? timeout)
  {
    try
    {
      await context.Messages.ReportAsync(Messages.Storage_CompactStorage, severity.informational);
      
      await applicationStateControl.SetStateMessageAsync(Messages.Storage_CompactStorage);

      await maintainer.CompactAsync();
    }
    catch (Exception e)
    {
      await context.Messages.ReportWarningAsync(Messages.Job_RetentionCompactStorageFailed, e.Message);
      logger.Error("Failed to compact storage.", e);
    }
  }

  /// <summary>
  /// The index is re-read by object and index id after the rebuild, so the completion event shows
  /// its new fragmentation. Any exception, including a cancellation thrown inside the try, becomes
  /// a warning and false; the caller's loop then stops on its own cancellation check.
  /// </summary>
  private async Task<bool>  RebuildIndexAsync(IndexInfo index, bool closeSessions, IJobActionContext context,  int? timeout )
  {
    try
    {
      context.ThrowIfCancellationRequested();

      await context.Messages.LogEventAsync(null, null, EventLogId.StorageIdxRebuild, null,
        null, new object[] {index.Name, index.Fragmentation});

      await maintainer.RebuildIndexAsync(index, closeSessions, timeout);

      var newIdx = await databaseschema.GetIndexByIdAsync(index.ObjectId, index.IndexId);
      
      await context.Messages.LogEventAsync(null, null, EventLogId.StorageIdxRebuildCompleted, null,
        null, new object[] { newIdx.Name, newIdx.Fragmentation });
      
      return true;
      
    }
    catch (Exception e)
    {
      logger.Warn($"Failed to rebuild index: {e.Message}");
      await context.Messages.ReportWarningAsync(Messages.Jobs_StorageIdxRebuildFailed, index.Name, e.Message);
    }

    return false;
  }
  
  /// <summary>
  /// Follows the same flow and error handling as RebuildIndexAsync, without the session-closing
  /// option.
  /// </summary>
  private async Task<bool >ReorganizeIndexAsync(IndexInfo index, IJobActionContext context, int? timeout)
  {
    try
    {
      context.ThrowIfCancellationRequested();

      await context.Messages.LogEventAsync(null, null, EventLogId.StorageIdxReorganize, null,
        null, new object[]{index.Name, index.Fragmentation});

      await maintainer.ReorganizeIndexAsync(index, timeout);
      
      var newIdx = await databaseschema.GetIndexByIdAsync(index.ObjectId, index.IndexId);
      
      
      await context.Messages.LogEventAsync(null, null, EventLogId.StorageIdxRebuildCompleted, null,
        null, new object[] { newIdx.Name, newIdx.Fragmentation });

      return true;
    }
    catch (Exception e)
    {
      logger.Warn($"Failed to reorganize index: {e.Message}");
      await context.Messages.ReportWarningAsync(Messages.Jobs_StorageIdxReorganizeFailed, index.Name, e.Message);
    }

    return false;
  }

  /// <summary>
  /// Returns the seconds left of maxExecutionDuration since the action started. It returns null
  /// when no limit applies: no duration, one that truncates to 0 seconds, or no recorded start. It
  /// returns int.MinValue once the limit is passed. With a 3600 s limit, a start 3000 s ago gives
  /// 600, 3700 s ago gives int.MinValue, and exactly 3600 s gives 0.
  /// </summary>
  private int? GetCommandTimeout(IJobActionContext context)
  {
    var cfg = context.GetConfig<maintenanceActionConfig>();

    if (cfg.maxExecutionDuration is null)
    {
      return null;
    }
    
    var mxseconds = (int)cfg.maxExecutionDuration.Value.TotalSeconds;

    if (mxseconds == 0)
    {
      return null;
    }

    if (context.ActionRecord.startedDateTime is null)
    {
      return null;
    }

    
    var elapsed = (int)(DateTime.UtcNow - context.ActionRecord.startedDateTime.Value).TotalSeconds;

    if (elapsed > mxseconds)
    {
      return int.MinValue;
    }

    return mxseconds - elapsed;
  }
}
