/*
 * Applies agent settings pushed in a workflow context to the running agent and persists them. The
 * incoming object is first normalised into AgentSettings through a JSON round trip. Logging
 * settings are compared with the bound LoggerSettings section, reapplied to log4net and written
 * back. Restore, worker and backup options are edited in place and written to their named
 * sections, and worker options are also pushed to live polling workers. Each section is written
 * and reloaded only when something in it changed, and the action reports success whether or not
 * anything was applied.
 */
using Cyverex.Agent.Backup.Options;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts.Configuration;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using static Cyverex.Agent.ForestRecovery.Logging.LevelExtension;
using static Cyverex.Agent.ForestRecovery.Logging.Log4NetExtension;

namespace Cyverex.Agent.ForestRecovery;

public class UpdateAgentSettings : AgentAction
{
    private readonly IConfigurationFile _configurationFile;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Options holders whose Value objects are edited in place by UpdateMiscSetting and then
    /// written to the configuration file.
    /// </summary>
    private IOptions<Backup.Options.BackupConfig> optionsBackup;
    private IOptions<RestoreConfig> optionsRestore;
    private IOptions<WorkerConfig> optionsWorker;

    public UpdateAgentSettings(
        ILog log,
        IConfiguration configuration, 
        IConfigurationFile configurationFile,
        IServiceProvider serviceProvider,
        IOptions<BackupConfig> optionsBackup,
        IOptions<RestoreConfig> optionsRestore,
        IOptions<WorkerConfig> optionsWorker) : base(log)
    {
        this._configuration = configuration;
        _configurationFile = configurationFile;
        _serviceProvider = serviceProvider;
        this.optionsBackup = optionsBackup;
        this.optionsRestore = optionsRestore;
        this.optionsWorker = optionsWorker;
    }

    public override string Name => Resources.Actions.ActionName_UpdateAgentSettings;

    public override AgentOp AgentOp => AgentOp.UpdateAgentSettings;

    public override IEnumerable<string> ArgumentNames => new[] { nameof(WorkflowContext.AgentSettings) };

    public override Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        // A context of another type, or one with no AgentSettings, skips all updates but still
        // returns success.
        if (parameters is WorkflowContext ctx && ctx.AgentSettings is not null)
        {
            // Serialising and reading back converts whatever object the context holds into the
            // typed AgentSettings shape by matching JSON property names.
            var obj = JObject.FromObject(ctx.AgentSettings);
            var settings = obj.ToObject<AgentSettings>();

            UpdateLoggerSettings(settings);

            UpdateMiscSetting(settings);
        }
        return ActionResult.SuccessTaskResult;
    }

    private void UpdateLoggerSettings(AgentSettings settings)
    {
        var loggerSection = _configuration.GetSection(nameof(LoggerSettings));

        LoggerSettings current = loggerSection.Get<LoggerSettings>();

        // Returns before any comparison when the payload carries no logging section; the current
        // section has already been bound by then.
        if (settings?.loggingSettings is null)
        {
            return;
        }

        // Any single differing field triggers a rewrite of all seven fields. For example, an
        // incoming null folderPath differs from a set Path, so Path is replaced by the
        // LoggerSettings default.
        if (current.Path != settings.loggingSettings.folderPath ||
            current.MaxFileSize != settings.loggingSettings.maxFileSize ||
            current.MaxFileCount != settings.loggingSettings.maxFileCount ||
            current.Pattern != settings.loggingSettings.logPattern ||
            current.Level != settings.loggingSettings.level.ToLog4NetLevel() ||
            current.ErrorsMaxFileSize != settings.loggingSettings.errorsLogMaxFileSize ||
            current.ErrorsMaxFileCount != settings.loggingSettings.errorsLogsMaxFileCount)
        {
            // A fresh instance supplies defaults for the nullable incoming values; the two file
            // counts and the level are copied as given.
            var def = new LoggerSettings();

            current.Path = settings.loggingSettings.folderPath ?? def.Path;
            current.MaxFileSize = settings.loggingSettings.maxFileSize ?? def.MaxFileSize;
            current.MaxFileCount = settings.loggingSettings.maxFileCount;
            current.Pattern = settings.loggingSettings.logPattern ?? def.Pattern;
            current.Level = settings.loggingSettings.level.ToLog4NetLevel();
            current.ErrorsMaxFileSize = settings.loggingSettings.errorsLogMaxFileSize ?? def.ErrorsMaxFileSize;
            current.ErrorsMaxFileCount = settings.loggingSettings.errorsLogsMaxFileCount;

            // Reconfigures log4net from the merged settings before persisting them, so the running
            // process uses them immediately.
            ConfigureLog4Net(_log, current);

            this._log.Debug("Log settings were updated");

            UpdateConfigFile(current);
        }
    }

    private void UpdateMiscSetting(AgentSettings settings)
    {
        var restoreConfig = optionsRestore.Value;
        var workerConfig = optionsWorker.Value;
        var backupConfig = optionsBackup.Value;

        var updated = false;
        var updatedWorker = false;
        var updatedBackup = false;

        if (settings?.restoreSettings is not null)
        {
            // Only these two restore fields are compared directly; a null mountBackupRootPath
            // falls back to the RestoreConfig default.
            if (restoreConfig.DsrmAdminLogon != settings.restoreSettings.dsrmAdminLogon || restoreConfig.MountBackupRootPath != settings.restoreSettings.mountBackupRootPath)
            {
                var def = new RestoreConfig();

                restoreConfig.DsrmAdminLogon = settings.restoreSettings.dsrmAdminLogon;

                restoreConfig.MountBackupRootPath = settings.restoreSettings.mountBackupRootPath ?? def.MountBackupRootPath;

                updated = true;
            }
        }

        if (settings?.miscSettings is not null)
        {
            // Misc settings are copied onto both the restore and worker configs by property name,
            // and |= keeps a true flag set by the restore comparison above.
            updated |= CopyProps(settings.miscSettings, restoreConfig);
            updatedWorker |= CopyProps(settings.miscSettings, workerConfig);
        }

        if (settings?.backupSettings is not null)
        {
            updatedBackup |= CopyProps(settings.backupSettings, backupConfig);
        }

        if (updated)
        {
            this._log.Debug("Restore settings changed");

            UpdateConfigFile("Restore", restoreConfig);
        }

        if (updatedBackup)
        {
            this._log.Debug("Backup settings changed");

            UpdateConfigFile("Backup", backupConfig);
        }

        if (updatedWorker)
        {
            UpdateConfigFile("Worker", workerConfig);

            // The worker services are resolved from the container and may be absent; each one gets
            // its new timeout only when it differs from the current value.
            var worker = _serviceProvider.GetService<WorkerEngine>();
            if (worker is not null && worker.PollingTimeout != workerConfig.WorkerPollingTimeout)
            {
                _log.Debug($"New WorkerPollingTimeout {workerConfig.WorkerPollingTimeout}");

                worker.PollingTimeout = workerConfig.WorkerPollingTimeout;
            }
        
            var cmdWorker = _serviceProvider.GetService<ManagementWorker>();
            if (cmdWorker is not null && cmdWorker.PollingTimeout != workerConfig.CommandPollingTimeout)
            {
                _log.Debug($"New CommandPollingTimeout {workerConfig.CommandPollingTimeout}");

                cmdWorker.PollingTimeout = workerConfig.CommandPollingTimeout;
            }
        }
    }

    /// <summary>
    /// Copy props from src object to dest if they match by name and type
    /// </summary>
    public static bool CopyProps(object src, object dest)
    {
        bool changed = false;
        // Walks every public property of the destination and looks up a source property of the
        // same name, ignoring case, so camelCase payload names match PascalCase config names. A
        // value is copied only when it is non-null and not Equal to the current one, so a null
        // source value never clears the destination. A value the destination property cannot hold
        // makes SetValue throw. Example: source WorkerPollingTimeout 30 against destination 10
        // sets 30 and returns true; 10 against 10 leaves it and returns false.
        var propsToChange = dest.GetType().GetProperties();

        foreach (var destProp in propsToChange)
        {
            var prop = src.GetType().GetProperty(destProp.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance);

            var val = prop?.GetValue(src);
            if (val is not null && !val.Equals(destProp.GetValue(dest)))
            {
                destProp.SetValue(dest, val);

                changed = true;
            }
        }

        return changed;
    }

    private void UpdateConfigFile(LoggerSettings loggerSettings)
    {
        UpdateConfigFile("LoggerSettings", loggerSettings);
    }

    private void UpdateConfigFile<T>(string name, T settings)
    {
        // Writes the section before reloading, so the reloaded configuration includes the new
        // values.
        _configurationFile.Set(name, settings);

        _configurationFile.Reload();
    }

    private T? GetSettings<T>(string name)
    {
        // Binds the named section and yields the default of T when the section does not exist.
        return _configuration.GetSection(name).Get<T>();
    }
}
