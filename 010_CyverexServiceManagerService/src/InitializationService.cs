/*
 * Starts the service as a hosted service: StartAsync marks the application as starting, then runs
 * the whole start-up sequence in InitAsync, either inline when --SyncStart is given or on a
 * background task. InitAsync brings up certificates, storage, archive databases, the schema, the
 * injected initialization tasks in two passes, jobs and plugins, and posts a progress message
 * through the state control before each stage. The --Maintenance switch narrows the tasks to
 * maintenance-compatible ones, skips plugins and starts maintenance at the end, unless storage was
 * upgraded during this start. StopAsync shuts down state, then jobs, then storage.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Storage.Contracts;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service
{
  public class InitializationService : IHostedService
  {
    private readonly ICommandLine commandLine;
    private readonly IConsoleLog consoleLog;
    private readonly ILoggerContext loggerContext;
    private readonly ICertificateService certificateService;
    private readonly ISchemaService schemaService;
    private readonly IJobInitializationService jobInitService;
    private readonly IApplicationStateControl applicationStateControl;
    private readonly IApplication application;
    private readonly IStorageMaintenanceService maintenanceService;
    private readonly IStorageInitializationService storageInitService;
    /// <summary>
    /// Yields every registered initialization task; each instance gets InitializeAsync in the first
    /// pass and PostInitializeAsync in the second.
    /// </summary>
    private readonly IFactory<IInitializationTask> initializationTasks;
    private readonly IPluginsService pluginsService;
    private readonly IPerfCounterService perfCounterService;
    private readonly IArchiveDatabaseService archiveDatabaseService;
    /// <summary>
    /// Comparing StartupSchemaVersion with SchemaVersion after storage start-up shows whether
    /// storage was upgraded during this start.
    /// </summary>
    private readonly IDatabaseMetadata databaseMetadata;

    public InitializationService(
      ILoggerContext loggerContext,
      IConsoleLog consoleLog,
      ICommandLine commandLine,
      ISchemaService schemaService,
      IApplicationStateControl applicationStateControl,
      IApplication application,
      ICertificateService certificateService,
      IStorageInitializationService storageInitService,
      IJobInitializationService jobInitService,
      IFactory<IInitializationTask> initializationTasks,
      IPluginsService pluginsService,
      IPerfCounterService perfCounterService,
      IArchiveDatabaseService archiveDatabaseService,
      IStorageMaintenanceService maintenanceService,
      IDatabaseMetadata databaseMetadata)
    {
      this.consoleLog = consoleLog;
      this.loggerContext = loggerContext;
      this.commandLine = commandLine;
      this.jobInitService = jobInitService;
      this.schemaService = schemaService;
      this.certificateService = certificateService;
      this.initializationTasks = initializationTasks;
      this.storageInitService = storageInitService;
      this.applicationStateControl = applicationStateControl;
      this.pluginsService = pluginsService;
      this.perfCounterService = perfCounterService;
      this.archiveDatabaseService = archiveDatabaseService;
      this.application = application;
      this.databaseMetadata = databaseMetadata;
      this.maintenanceService = maintenanceService;
    }

    /// <summary>
    /// Without --SyncStart the returned task completes as soon as InitAsync is queued, so the host
    /// carries on while initialization still runs; InitAsync catches the exceptions of its steps
    /// and reports them itself.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
      // Runs before either branch, so the starting state is set even when the rest of
      // initialization happens in the background.
      await this.applicationStateControl.OnStartingAsync();
      if (this.commandLine.IsSpecified("--SyncStart"))
      {
        this.consoleLog.Info("Performing synced init");
        await this.InitAsync(cancellationToken);
      }
      else
      {
        this.consoleLog.Warn("Performing async init");
        Task.Run(() => this.InitAsync(cancellationToken));
      }
    }

    /// <summary>
    /// Application state goes to stopping first, then jobs stop, and storage is stopped last.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
      this.consoleLog.Info("Stopping service");
      await this.applicationStateControl.OnStoppingAsync();
      await this.jobInitService.OnStopAsync(cancellationToken);
      await this.storageInitService.OnStopAsync(cancellationToken);
    }

    private async Task InitAsync(CancellationToken cancellationToken)
    {
      try
      {
        this.loggerContext.SetName("Init");
        this.consoleLog.Info("Configuring certificate binding");
        // ConfigureCertificate logs and swallows its own failures, so start-up continues without a
        // certificate binding.
        this.ConfigureCertificate();
        this.consoleLog.Info("Initializing storage");
        // Only the requested mode: the storage check below can still turn it back to Normal.
        var requestedMode = this.commandLine.IsSpecified("--Maintenance") ? ApplicationOperatingMode.Maintenance : ApplicationOperatingMode.Normal;
        await this.applicationStateControl.SetStateMessageAsync(Messages.Service_InitStorage);
        await this.storageInitService.OnStartAsync(cancellationToken);
        // Materialized once, so both passes run the same instances in the same order and
        // Array.IndexOf can report progress against this array.
        var initTasks = this.initializationTasks.GetInstances().ToArray();
        // A storage upgrade, e.g. startup version 5 and current version 6, cancels the maintenance
        // request: SetModeAsync is not called, every task stays in the list and plugins start.
        if (this.databaseMetadata.StartupSchemaVersion < this.databaseMetadata.SchemaVersion)
        {
          this.consoleLog.Info($"Storage upgraded. Startup version: {this.databaseMetadata.StartupSchemaVersion} Current version: {this.databaseMetadata.SchemaVersion}");
          if (requestedMode == ApplicationOperatingMode.Maintenance)
          {
            this.consoleLog.Error("Ignoring Maintenance mode due to storage upgrade.");
            requestedMode = ApplicationOperatingMode.Normal;
          }
        }
        else if (requestedMode == ApplicationOperatingMode.Maintenance)
        {
          this.consoleLog.Warn("Starting in maintenance mode");
          await this.applicationStateControl.SetModeAsync(requestedMode);
          // Only maintenance-compatible tasks stay; the requested mode also skips plugins and
          // starts maintenance further down.
          initTasks = initTasks.Where(a => a.IsMaintenanceCompatible).ToArray();
        }
        this.consoleLog.Info("Initializing archive databases");
        await this.applicationStateControl.SetStateMessageAsync(Messages.Service_InitArchiving);
        await this.archiveDatabaseService.InitAsync();
        this.consoleLog.Info("Preparing schema");
        await this.applicationStateControl.SetStateMessageAsync(Messages.Service_BuildSchema);
        await this.schemaService.PreInitAsync();
        // Every task finishes InitializeAsync before any PostInitializeAsync begins. A failing
        // task is only logged as a warning by ExecuteInitAsync, and the loop goes on. With three
        // tasks the progress arguments are (0, 3), (1, 3), (2, 3); Array.IndexOf returns the first
        // position, so the same instance listed twice reports the same index both times.
        foreach (var task in initTasks)
        {
          await this.applicationStateControl.SetStateMessageAsync(Messages.Service_PreInitTask, (object) Array.IndexOf(initTasks, task), (object) initTasks.Length);
          // Cancellation is checked between tasks, not during one; the resulting
          // OperationCanceledException lands in the catch below, which then skips OnFailureAsync.
          cancellationToken.ThrowIfCancellationRequested();
          await this.ExecuteInitAsync(task);
        }
        foreach (var task in initTasks)
        {
          await this.applicationStateControl.SetStateMessageAsync(Messages.Service_PostInitTask, (object) Array.IndexOf(initTasks, task), (object) initTasks.Length);
          cancellationToken.ThrowIfCancellationRequested();
          await this.ExecutePostInitAsync(task);
        }
        cancellationToken.ThrowIfCancellationRequested();
        this.consoleLog.Info("Initializing schema");
        await this.applicationStateControl.SetStateMessageAsync(Messages.Service_InitSchema);
        await this.schemaService.PostInitAsync();
        this.consoleLog.Info("Initializing jobs");
        await this.applicationStateControl.SetStateMessageAsync(Messages.Service_InitJobs);
        await this.jobInitService.OnStartAsync(cancellationToken);
        // Plugins start only in Normal mode, including when maintenance was dropped because of a
        // storage upgrade.
        if (requestedMode != ApplicationOperatingMode.Maintenance)
        {
          this.consoleLog.Info("Initializing plugins");
          await this.applicationStateControl.SetStateMessageAsync(Messages.Service_InitJobs);
          await this.pluginsService.StartAsync();
        }
        // The application is marked started before maintenance begins, so StartMaintenanceAsync
        // runs against a started application.
        await this.applicationStateControl.OnStartedAsync();
        if (requestedMode == ApplicationOperatingMode.Maintenance)
          await this.maintenanceService.StartMaintenanceAsync(null);
        this.consoleLog.Info("Initialization counters:\r\n" + this.perfCounterService.DumpContextCounters());
        this.consoleLog.Info("Initialization completed");
        // The empty message clears the progress text shown during start-up.
        await this.applicationStateControl.SetStateMessageAsync(string.Empty);
      }
      catch (Exception ex1)
      {
        await this.applicationStateControl.SetStateMessageAsync(string.Empty);
        this.consoleLog.Error("Initialization failed", ex1);
        if (!cancellationToken.IsCancellationRequested && !(ex1 is OperationCanceledException))
          await this.applicationStateControl.OnFailureAsync(ex1, false);
      }
    }

    /// <summary>
    /// First pass for one task; any exception becomes a warning carrying the task's runtime type
    /// name, so one task cannot stop start-up.
    /// </summary>
    private async Task ExecuteInitAsync(IInitializationTask initTask)
    {
      string name = initTask.GetType().Name;
      try
      {
        this.consoleLog.Info("Init task: " + name);
        await initTask.InitializeAsync();
      }
      catch (Exception ex)
      {
        this.consoleLog.Warn("Failed to execute an initalization task " + name, ex);
      }
    }

    /// <summary>
    /// Second pass for one task, with the same contract: exceptions are logged as warnings and not
    /// rethrown.
    /// </summary>
    private async Task ExecutePostInitAsync(IInitializationTask initTask)
    {
      string name = initTask.GetType().Name;
      try
      {
        this.consoleLog.Info("Post-init task: " + name);
        await initTask.PostInitializeAsync();
      }
      catch (Exception ex)
      {
        this.consoleLog.Warn("Failed to execute a post-initalization task " + name, ex);
      }
    }

    private void ConfigureCertificate()
    {
      try
      {
        this.certificateService.ConfigureCertificates();
      }
      catch (Exception ex)
      {
        this.consoleLog.Error("Certificate configuration failed", ex);
      }
    }
  }
}
