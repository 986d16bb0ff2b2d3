using Microsoft.Extensions.Hosting;
using log4net;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service
{
    /// <summary>
    /// Provides functionality to manage the Cyverex Service Manager application lifecycle, including startup, shutdown, restarts, and state management.
    /// Implements <see cref="IApplication"/>, <see cref="IApplicationStateControl"/>, and <see cref="IApplicationService"/> interfaces.
    /// </summary>
    public class Application : IApplication, IApplicationStateControl, IApplicationService
    {
        /// <summary>
        /// Pause after broadcasting Stopping so subscribers can react before the shutdown event is
        /// logged.
        /// </summary>
        private static readonly TimeSpan stoppingDelay = TimeSpan.FromSeconds(2);

        private readonly ILog logger;
        private readonly IMessageLogger messageLogger;
        private readonly ICommandLine commandLine;
        private readonly INotificationService notificationService;
        private readonly IHostApplicationLifetime applicationLifetime;
        private readonly IDatabaseMetadata databaseMetadata;

        /// <summary>
        /// Gets the current state of the application (e.g., Initializing, Started, Stopping).
        /// </summary>
        public ApplicationState State { get; private set; } = ApplicationState.Starting;

        /// <summary>
        /// Initializes a new instance of the <see cref="Application"/> class.
        /// </summary>
        /// <param name="applicationLifetime">Service for handling application lifecycle events.</param>
        /// <param name="notificationService">Service for publishing notifications and events.</param>
        /// <param name="commandLine">Service for accessing command-line arguments.</param>
        /// <param name="messageLogger">Service for logging service-level messages.</param>
        /// <param name="databaseMetadata">Service for accessing database metadata and server information.</param>
        /// <param name="logger">Service for application-level logging.</param>
        public Application(IHostApplicationLifetime applicationLifetime, INotificationService notificationService, ICommandLine commandLine, IMessageLogger messageLogger, IDatabaseMetadata databaseMetadata, ILog logger)
        {
            // Logged through the parameter because the field is not assigned yet.
            logger.Warn("Application starting");

            this.logger = logger;
            this.messageLogger = messageLogger;
            this.notificationService = notificationService;
            this.applicationLifetime = applicationLifetime;
            this.commandLine = commandLine;
            this.databaseMetadata = databaseMetadata;

            // The host lifetime callbacks only log; they do not change State, which is driven by
            // OnStartedAsync, OnStoppingAsync and OnFailureAsync.
            applicationLifetime.ApplicationStarted.Register(() =>
            {
                OnHostStateChange(ApplicationState.Started);
            });

            applicationLifetime.ApplicationStopping.Register(() =>
            {
                OnHostStateChange(ApplicationState.Stopping);
            });

            applicationLifetime.ApplicationStopped.Register(() =>
            {
                OnHostStateChange(ApplicationState.Stopped);
            });
        }

        /// <summary>
        /// Gets the operating mode of the application (e.g., Online, Maintenance, Offline).
        /// </summary>
        public ApplicationOperatingMode OperatingMode { get; private set; }

        /// <summary>
        /// Gets the runtime failure exception if the application encountered a fatal error during execution.
        /// </summary>
        public Exception RuntimeFailure { get; private set; }

        /// <summary>
        /// Gets a custom message describing the current service state.
        /// </summary>
        public string ServiceStateMessage { get; private set; }

        /// <summary>
        /// Gets the version of the Cyverex Service Manager executable.
        /// </summary>
        public Version Version
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                return version;
            }
        }

        /// <summary>
        /// Sets the application operating mode and notifies subscribers of the change.
        /// </summary>
        /// <param name="runMode">The new operating mode to apply.</param>
        /// <returns>The previous operating mode before the change.</returns>
        public async Task<ApplicationOperatingMode> SetModeAsync(ApplicationOperatingMode runMode)
        {
            // The previous mode is returned so a caller can restore it after a temporary mode
            // change.
            var prevMode = OperatingMode;
            logger.Info($"Setting app mode: {runMode} Previous: {prevMode}");
            OperatingMode = runMode;
            await SendEventAsync();

            return prevMode;
        }

        /// <summary>
        /// Sets a custom text message to describe the current service state using format templates.
        /// </summary>
        /// <param name="messageTemplate">Message template supporting format placeholders.</param>
        /// <param name="args">Array of argument values to inject into the message template.</param>
        public Task SetStateMessageAsync(string messageTemplate, params object[] args)
        {
            ServiceStateMessage = StringExtension.SafeFormat(messageTemplate, args);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Restarts the application after an optional time delay with option to specify operating mode and auxiliary parameters.
        /// </summary>
        /// <param name="mode">The operating mode to apply to the restarted service.</param>
        /// <param name="secondsDelay">Delay in seconds before restarting (0-3600). Defaults to 0.</param>
        /// <param name="auxArguments">Auxiliary command-line arguments to pass to the restarted service.</param>
        /// <exception cref="BadRequestException">Thrown if the delay value is outside acceptable range (0-3600 seconds).</exception>
        public async Task RestartAsync(ApplicationOperatingMode mode, int secondsDelay = 0, params keyValuePair[] auxArguments)
        {
            // The delay must be between 0 and 3600 seconds inclusive; anything else is rejected
            // before the state changes.
            if (secondsDelay < 0 || secondsDelay > 3600)
            {
                throw new BadRequestException(Resources.Errors.Service_InvalidRestartDelay);
            }

            logger.Warn("Restarting service");

            // State is set to Restarting and broadcast before any delay, so clients learn of the
            // restart immediately.
            State = ApplicationState.Restarting;
            await SendEventAsync();

            if (secondsDelay > 0)
            {
                // The delayed restart runs in the background and is not awaited, so RestartAsync
                // returns before the restart happens and exceptions from it are not observed here.
                var task = Task.Run(async () =>
                {
                    await Task.Delay(secondsDelay * 1000);
                    RestartService(mode, auxArguments);
                });
            }
            else
            {
                RestartService(mode, auxArguments);
            }
        }

        private async Task StopAsync()
        {
            logger.Warn("Stopping service");

            // Shutdown bookkeeping and logging run before the host is told to stop.
            await OnStoppingAsync();
            applicationLifetime.StopApplication();
        }

        #region Events

        /// <summary>
        /// Executes startup logic after the application has fully initialized, including logging startup information and database status.
        /// </summary>
        public async Task OnStartedAsync()
        {
            await messageLogger.LogMessageAsync(null, null, null, null,
                EventLogId.ServiceStarted, MessageParams.Build(
                    "Instance ID", databaseMetadata.GetInstallationId(),
                    "Host name", DnsHelper.GetLocalName(),
                    "Operating mode", OperatingMode
                ), null);

            await messageLogger.LogMessageAsync(null, null, null, null,
                EventLogId.ServiceVersionInfo, MessageParams.Build(
                    "Server version", Version,
                    "Database Version", databaseMetadata.GetDatabaseVersion()
                ), null);

            await messageLogger.LogMessageAsync(null, null, null, null,
                EventLogId.ServiceConfigInfo, MessageParams.Build(
                    "Server instance", databaseMetadata.ServerInstance,
                    "Server version", databaseMetadata.ServerInfo?.FullVersionText,
                    "Database size", (await databaseMetadata.GetDatabaseSizeAsync()).RowsUsed.FormatSize(),
                    "Database Version", databaseMetadata.GetDatabaseVersion()
                ), null);

            // Started is set only after all startup messages are logged; until then the access
            // check reports Initializing.
            State = ApplicationState.Started;
            await SendEventAsync();
        }

        /// <summary>
        /// Executes startup logic before the application initializes, typically used for early setup tasks.
        /// </summary>
        public Task OnStartingAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Executes shutdown logic when the application is stopping, including logging shutdown event and server information.
        /// </summary>
        public async Task OnStoppingAsync()
        {
            // Guards against running shutdown twice when several paths request a stop.
            if (State == ApplicationState.Stopping)
            {
                return;
            }

            State = ApplicationState.Stopping;
            await SendEventAsync();

            await Task.Delay(stoppingDelay);

            await messageLogger.LogMessageAsync(null, null, null, null,
                EventLogId.ServiceStopped, MessageParams.Build(
                    "Server instance", databaseMetadata.GetInstallationId(),
                    "Host name", DnsHelper.GetLocalName()
                ), null);
        }

        /// <summary>
        /// Handles application runtime failures by logging errors and optionally terminating the application.
        /// </summary>
        /// <param name="error">The exception that caused the failure.</param>
        /// <param name="stop">Whether the application should be stopped after logging the failure.</param>
        public async Task OnFailureAsync(Exception error, bool stop)
        {
            try
            {
                // State and failure are recorded first so the access check reports the failure
                // even if logging below throws.
                State = ApplicationState.Failed;
                RuntimeFailure = error;
                await SendEventAsync();

                logger.Error("Failed to start", error);

                await messageLogger.LogMessageAsync(null, null, null, null,
                    EventLogId.ServiceStartFailed, null, error.ToExecutionErrors());

                if (stop)
                {
                    await StopAsync();
                }
            }
            catch
            {
                //do nothing server will return service unavailable http error
            }
        }

        #endregion

        private void OnHostStateChange(ApplicationState state)
        {
            logger.Warn($"Host state changed: {state}");
        }

        private Task SendEventAsync()
        {
            logger.Info($"Sending app events: State {State}, OperatingMode {OperatingMode}");

            var src = new NotificationSource(WellknownNotificationSources.AppEvents.ToString());
            return notificationService.OnEventAsync(NotificationAction.Notify, src,
                new AppEvents()
                {
                    State = State,
                    OperatingMode = OperatingMode
                });
        }

        private void RestartService(ApplicationOperatingMode mode, params keyValuePair[] auxArguments)
        {
            var currentProcess = Process.GetCurrentProcess();
            var currentImage = currentProcess.MainModule.FileName;
            var currentPid = currentProcess.Id;
            var auxArgs = string.Empty;

            if (mode == ApplicationOperatingMode.Maintenance)
            {
                // Maintenance mode is passed to the new instance as a command-line flag.
                auxArgs = " --Maintenance";
            }

            if (auxArguments != null && auxArguments.Any())
            {
                // Argument names get a "--" prefix when missing; a pair named "Mode" with value
                // "X" becomes " --Mode X".
                auxArgs += " " + string.Join(" ", auxArguments.Select(a => 
                    a.name.StartsWith("--") ? SanitizeArgument(a.name) + " " + SanitizeArgument(a.value) : "--" + SanitizeArgument(a.name) + " " + SanitizeArgument(a.value)
                ));
            }

            // A configured service name means the process runs as a Windows service, so the
            // restart goes through the service control manager.
            if (!string.IsNullOrEmpty(commandLine.ServiceName))
            {
                var image = Path.GetFileName(currentImage);

                logger.Warn($"Restarting service: {commandLine.ServiceName} Image: {image} Mode: {mode}");

                using var process = new Process();

                process.StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    LoadUserProfile = false,
                    UseShellExecute = false,
                    FileName = "CMD.exe",
                    Arguments = $"/C net stop \"{commandLine.ServiceName}\" && timeout 5 && taskkill /F /FI \"IMAGENAME eq {image}\" && sc start \"{commandLine.ServiceName}\"{auxArgs}",
                };

                process.Start();
            }
            else
            {
                logger.Warn($"Restarting process: {currentImage} Id: {currentPid}");

                using var process = new Process();

                process.StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    LoadUserProfile = false,
                    UseShellExecute = false,
                    WorkingDirectory = Directory.GetCurrentDirectory(),
                    FileName = "CMD.exe",
                    Arguments = $"/S /C taskkill /F /PID {currentPid}&&\"{currentImage}\"{auxArgs}",
                };

                process.Start();
            }
        }

        /// <summary>
        /// Removes shell metacharacters, quotes and line breaks so values cannot break out of the
        /// CMD.exe command line; null or empty input is returned as is.
        /// </summary>
        private static string SanitizeArgument(object value)
        {
            var text = value?.ToString();
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return new string(text.Where(c => "&|<>^\"%\r\n".IndexOf(c) < 0).ToArray());
        }
    }
}
