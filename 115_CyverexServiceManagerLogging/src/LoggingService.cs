/*
 * Manages the service's file logging: it turns logging on and off, changes levels, packages log
 * folders into zip files, mails packages to support addresses, writes JSON dumps and clears old
 * files. One stored loggingSettings record holds the state. Each change is first applied to
 * log4net and the configuration file by ConfigureAsync and then written back by
 * UpdateStoredSettingAsync. Work that reads or deletes log files runs under a one-slot semaphore.
 * A public call that finds the semaphore taken fails at once with a ConflictException instead of
 * waiting. InitializeAsync creates the stored record from Core configuration when none exists yet.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Logging.Contracts.Settings;
using Cyverex.ServiceManager.Logging.Extensions;
using Cyverex.ServiceManager.Logging.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using log4net.Util;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging
{
    public class LoggingService : ILoggingService, IInitializationTask
    {
        #region Fields

        private readonly ILog log;
        private readonly IRequestService requestService;
        private readonly LoggerSettings configSettings;
        private readonly IConfiguration configuration;
        private readonly IConfigurationFile configurationFile;
        private readonly IMailClient mailClient;
        private readonly ILoggingAlerts loggingAlerts;
        private readonly IFileSystemService fileSystemService;
        private readonly IJsonSerializer jsonSerializer;
        private readonly ILogPackage logPackage;

        /// <summary>
        /// Single-slot gate around packaging, sending and clearing. IsBusy reads its count, so a
        /// caller can refuse work while another operation holds the slot.
        /// </summary>
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);

        #endregion

        #region Constructors

        public LoggingService(
            IRequestService requestService,
            IConfigurationFile configurationFile,
            IFileSystemService fileSystemService,
            IJsonSerializer jsonSerializer,
            IOptions<LoggerSettings> configSettings,
            IConfiguration configuration,
            IMailClient mailClient,
            ILoggingAlerts loggingAlerts,
            ILogPackage logPackage,
            ILog log)
        {
            this.log = log;
            this.loggingAlerts = loggingAlerts;
            this.configuration = configuration;
            this.configurationFile = configurationFile;
            this.requestService = requestService;
            // The constructor falls back to default LoggerSettings when no options are supplied,
            // so later reads of configSettings need no null check.
            this.configSettings = configSettings?.Value ?? new LoggerSettings();
            this.mailClient = mailClient;
            this.logPackage = logPackage;
            this.fileSystemService = fileSystemService;
            this.jsonSerializer = jsonSerializer;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Applies caller-supplied settings by comparing them with the stored record. When the
        /// disabled flag flips, the level is rewritten and every component is set to that level.
        /// Otherwise the flag is derived from the level. For example, with stored disabled=false
        /// and a request of disabled=true, level=debug, the level becomes error on every component.
        /// </summary>
        public async Task ReconfigureAsync(loggingSettings settings)
        {
            // Save or reset logging level and core components
            if ((await GetSettingAsync()).disabled != settings.disabled)
            {
                // When enabling or disabling, update level and core components to log.
                logLevel level = settings.disabled ? logLevel.error : settings.level;
                // When enabling, the requested level is kept; when disabling, it is forced to
                // error before the components copy it.
                settings.level = level;
                settings.componentLogging = UpdateCoreComponents(settings.componentLogging, level);
            }
            else
            {
                // Update disabled flag from level.
                settings.disabled = settings.level >= logLevel.error;
            }

            // Configuration runs before storing, so if applying the settings throws, the stored
            // record is left unchanged.
            await ConfigureAsync(settings);
            await UpdateStoredSettingAsync(settings);
        }

        /// <summary>
        /// Turns logging back on at the given level. It throws a conflict if logging is already
        /// enabled.
        /// </summary>
        public async Task EnableAsync(logLevel level, bool clear)
        {
            loggingSettings current = await GetSettingAsync();
            if (!current.disabled)
            {
                throw new ConflictException(Errors.Logging_AlreadyEnabled);
            }

            if (clear)
            {
                // With all=false, only the rolling log files named after the default file name are
                // deleted. Other files in the folder, such as earlier packages, are kept.
                await ClearAsync(current, false);
            }

            current.disabled = false;
            current.level = level;
            // These fixed rotation limits replace whatever count and size the stored record held.
            current.maxFileCount = 10;
            current.maxFileSize = "50MB";
            current.componentLogging = UpdateCoreComponents(current.componentLogging, level);

            await ConfigureAsync(current);
            await UpdateStoredSettingAsync(current);
        }

        /// <summary>
        /// Turns logging off, then packages the log folder and optionally mails the package.
        /// </summary>
        public async Task DisableAsync(bool send = false, string ticket = null, string comments = null)
        {
            ticket = TicketId.Check(ticket);
            loggingSettings current = await GetSettingAsync();
            if (current.disabled)
            {
                throw new ConflictException(Errors.Logging_AlreadyDisabled);
            }

            if (send)
            {
                // The mail check and the busy check both run before any settings change. If either
                // fails, logging stays enabled.
                await mailClient.CheckAsync();
            }

            if (IsBusy())
            {
                throw new ConflictException(Errors.Logging_AlreadyBeingCollected);
            }

            // The folder is resolved and logged before the level changes, so this warning is still
            // written under the current level.
            string path = Log4NetExtension.ExpandPath(current.folderPath);
            log.Warn("Collecting logs from " + path);

            // The level becomes none, while component entries are written at error.
            current.disabled = true;
            current.level = logLevel.none;
            current.componentLogging = UpdateCoreComponents(current.componentLogging, logLevel.error);

            await ConfigureAsync(current);
            await UpdateStoredSettingAsync(current);

            // The packaging work is awaited, so the caller waits for the zip and the mail. An
            // exception is logged here and then rethrown to the caller.
            await Task.Run(async () =>
            {
                await locker.WaitAsync();
                try
                {
                    // The ticket is passed to the package. The last argument is the negation of
                    // keepCollectedLogs.
                    string zipFile = await logPackage.CreateAsync(path, ticket, null, !current.keepCollectedLogs);
                    if (send)
                    {
                        await SendLogsAsync(current.supportAddresses, ticket, comments, zipFile, current);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to send logs: " + ex.Message);
                    throw;
                }
                finally
                {
                    locker.Release();
                }
            });
        }

        /// <summary>
        /// Serializes content as indented JSON to a file under the log folder. A relative filePath
        /// is combined with that folder before expansion. Any failure is logged and swallowed, so
        /// callers never see an exception.
        /// </summary>
        public async Task DumpAsync(object content, string filePath)
        {
            try
            {
                string logPath = await GetLogPathAsync();
                string jsonFilePath = Log4NetExtension.ExpandPath(Path.Combine(logPath, filePath));
                // The path returned by CreateUniqueFilePath is the one written, and its parent
                // folder is created first.
                jsonFilePath = fileSystemService.CreateUniqueFilePath(jsonFilePath);
                fileSystemService.CreateFolder(Path.GetDirectoryName(jsonFilePath), true);

                string json = jsonSerializer.Serialize(content, true);
                fileSystemService.WriteText(jsonFilePath, json);
            }
            catch (Exception ex)
            {
                log.Error($"Failed to log to {filePath}", ex);
            }
        }

        /// <summary>
        /// Deletes every file under the log folder, including files in subfolders, unless
        /// collection is in progress.
        /// </summary>
        public async Task ClearAsync()
        {
            loggingSettings current = await GetSettingAsync();
            await ClearAsync(current, true);
        }

        /// <summary>
        /// Mails the newest existing package, or builds one when none exists. Recipients fall back
        /// from the argument to the stored support addresses, and then to a built-in address in
        /// SendLogsAsync.
        /// </summary>
        public async Task SendAsync(string[] addresses, string ticket = null, string comments = null)
        {
            ticket = TicketId.Check(ticket);
            var settings = await GetSettingAsync();

            string logFolderPath = Log4NetExtension.ExpandPath(settings.folderPath);

            if (IsBusy())
            {
                throw new ConflictException(Errors.Logging_AlreadyBeingCollected);
            }

            // The slot is held while the package is looked up or created and during sending, so
            // clearing cannot delete the zip mid-send.
            await locker.WaitAsync();
            try
            {
                // Existing packages are reused; a new one is built only when GetLastAsync returns
                // null, and that one carries no ticket.
                string lastZip = await logPackage.GetLastAsync(logFolderPath).ConfigureAwait(false);
                if (lastZip == null)
                {
                    lastZip = await logPackage.CreateAsync(Log4NetExtension.ExpandPath(settings.folderPath), null, null, !settings.keepCollectedLogs).ConfigureAwait(false);
                }

                if (addresses == null || !addresses.Any())
                {
                    addresses = settings.supportAddresses;
                }

                // The mail check runs after the package exists, so a mail failure still leaves a
                // new package on disk.
                await mailClient.CheckAsync().ConfigureAwait(false);
                await SendLogsAsync(addresses, ticket, comments, lastZip, settings).ConfigureAwait(false);
            }
            finally
            {
                locker.Release();
            }
        }

        /// <summary>
        /// Builds a package of the log folder, optionally written to path. It then deletes only the
        /// rolling log files when clear is true, and logging stays at its current state.
        /// </summary>
        public async Task CollectAsync(string path = null, bool clear = true)
        {
            loggingSettings settings = await GetSettingAsync();
            if (IsBusy())
            {
                throw new ConflictException(Errors.Logging_AlreadyBeingCollected);
            }

            await Task.Run(async () =>
            {
                await locker.WaitAsync();
                try
                {
                    await logPackage.CreateAsync(Log4NetExtension.ExpandPath(settings.folderPath), null, path, !settings.keepCollectedLogs);
                    if (clear)
                    {
                        // ClearLogs is called directly rather than through ClearAsync because this
                        // code already holds the slot. ClearAsync would see the slot taken and
                        // throw.
                        ClearLogs(settings, false);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to collect logs: " + ex.Message);
                    throw;
                }
                finally
                {
                    locker.Release();
                }
            });
        }

        /// <summary>
        /// Runs at startup. It builds the stored record from Core configuration when
        /// GetSettingAsync returns null, and then applies the settings to log4net and the
        /// configuration file.
        /// </summary>
        public async Task InitializeAsync()
        {
            loggingSettings settings = await GetSettingAsync().ConfigureAwait(false);
            if (settings == null)
            {
                settings = await CreateLogginSettingAsync().ConfigureAwait(false);
            }
            else
            {
                // An existing record is written back through UpdateStoredSettingAsync, which
                // clears its identity properties before the PATCH.
                await UpdateStoredSettingAsync(settings).ConfigureAwait(false);
            }

            await ConfigureAsync(settings).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the stored record. InitializeAsync treats a null result as "no record yet", and
        /// callers outside startup use the result without a null check.
        /// </summary>
        public Task<loggingSettings> GetSettingAsync()
        {
            return requestService.TryGetAsync<loggingSettings>(GraphPath.LoggingSettings);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Sends a log package to the specified support email address.
        /// </summary>
        /// <param name="supportAddresses">Addresses to send logs to.</param>
        /// <param name="ticket">Optional ticket number.</param>
        /// <param name="comments">Optional comments to attach to email.</param>
        /// <param name="zipFile">File path of the zip package to send as attachment.</param>
        private async Task SendLogsAsync(string[] supportAddresses, string ticket, string comments, string zipFile, loggingSettings settings)
        {
            // Size limit is checked only when one is configured. It uses log4net size syntax, so
            // "10MB" becomes 10485760 bytes, and a value that fails to parse yields -1, which
            // disables the check.
            if (settings.maxAttachmentFileSize != null)
            {
                long maxSize = OptionConverter.ToFileSize(settings.maxAttachmentFileSize, -1);
                long size = new FileInfo(zipFile).Length;
                if (maxSize != -1 && size > maxSize)
                {
                    throw new NotAllowedException(Errors.Logging_AttachSizeExceeded, size.FormatSize(), maxSize.FormatSize());
                }
            }

            string[] plainToAddresses = supportAddresses;
            if (plainToAddresses == null || !plainToAddresses.Any())
            {
                // Used when neither the caller nor the settings give any recipient.
                plainToAddresses = new string[] { "support@vendor.example" };
            }

            // An empty ticket leaves both the subject and body headings without a ticket suffix;
            // the subject always ends with a UTC timestamp.
            string t = string.IsNullOrEmpty(ticket) ? string.Empty : " for ticket " + ticket;

            string subject = "Guardian support logs" + t + " at " + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            if (!string.IsNullOrEmpty(comments))
            {
                // Convert newlines to html breaks.
                comments = comments.Replace("\n", "<br>");
            }

            string t2 = string.IsNullOrEmpty(ticket) ? string.Empty : " for request (" + ticket + ")";

            string body = $"<b>Guardian support logs{t2}.</b><br><br>" + comments;
            // When an encoded id is returned, it is appended inside a hidden div, so it travels in
            // the body without being shown to readers.
            string encodedId = TicketId.GetEncodedId(ticket);
            if (!string.IsNullOrEmpty(encodedId))
            {
                body += "<br><div style=\"display: none;\">" + encodedId + "</div>";
            }

            await mailClient.SendAsync(
                plainToAddresses,
                subject,
                body,
                new attachment[]
                {
                    new attachment
                    {
                        method = attachmentMethod.attachCopy,
                        name = Path.GetFileName(zipFile),
                        contentLocation = zipFile
                    }
                });
        }

        /// <summary>
        /// Refuses to clear while another operation holds the slot, then deletes under the slot.
        /// </summary>
        private async Task ClearAsync(loggingSettings settings, bool all)
        {
            if (IsBusy())
            {
                throw new ConflictException(Errors.Logging_CannotClearAlreadyBeingCollected);
            }

            await locker.WaitAsync();
            try
            {
                ClearLogs(settings, all);
            }
            finally
            {
                locker.Release();
            }
        }

        /// <summary>
        /// Deletes log files under the resolved folder. all=true removes every file in every
        /// subfolder, while all=false removes only top-level files matching the default name with a
        /// .log extension. The first failed deletion stops the loop, and the error is logged as a
        /// warning, not thrown.
        /// </summary>
        private void ClearLogs(loggingSettings settings, bool all)
        {
            try
            {
                var dir = new DirectoryInfo(Log4NetExtension.ExpandPath(settings.folderPath));
                if (all)
                {
                    var files = dir.EnumerateFiles("*.*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        file.Delete();
                    }
                }
                else
                {
                    var files = dir.EnumerateFiles(LoggerSettings.DefaultFileName + "*.log");
                    foreach (var file in files)
                    {
                        file.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("Failed to delete logs: " + ex.Message);
            }
        }

        /// <summary>
        /// True while any operation holds the slot. The check and the later WaitAsync are separate
        /// steps.
        /// </summary>
        private bool IsBusy()
        {
            return locker.CurrentCount == 0;
        }

        /// <summary>
        /// Builds the first stored record from Core configuration. Each Logging:LogLevel child
        /// becomes a component entry, converted with FromCoreLevel. The Default entry gives the
        /// overall level, or information if absent, and a level at or above error marks logging
        /// disabled. Folder path and rotation limits come from LoggerSettings; the record returned
        /// by CreateAsync is used.
        /// </summary>
        private async Task<loggingSettings> CreateLogginSettingAsync()
        {
            // Try to get logging settings from existing logging configuration in Core.
            IEnumerable<componentLogging> coreLogging = [.. configuration?.GetSection("Logging:LogLevel")?.GetChildren().Select(child => new componentLogging
                {
                    name = child.Key,
                    level = child.Value.FromCoreLevel()
                })];

            // Get default level from core settings.
            logLevel level = coreLogging?.FirstOrDefault(c => c.name == "Default")?.level ?? logLevel.information;

            // Get default logger settings from Core.
            LoggerSettings settings = configSettings;

            // Get log path from config or from options.
            string logPath = settings?.Path;

            // Create new logging settings from the values from core config.
            return await requestService.CreateAsync<loggingSettings>(
                GraphPath.ServiceSettings,
                new loggingSettings
                {
                    disabled = level >= logLevel.error,
                    level = level,
                    componentLogging = UpdateCoreComponents(coreLogging?.ToArray(), level),
                    folderPath = logPath,
                    maxFileCount = settings?.MaxFileCount ?? 0,
                    maxFileSize = settings?.MaxFileSize
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces the logging setting for this service with a new set of logging settings.
        /// </summary>
        /// <param name="settings">Logging settings to replace the existing setting with.</param>
        private Task UpdateStoredSettingAsync(loggingSettings settings)
        {
            // Delete empty properties on settings.
            settings.Set("objectName", null, true);
            // These clears run before every PATCH, so the record is always written without object
            // identity, path or managed system id.
            settings.SetObjectPath(null);
            settings.Set("managedSystemId", null, true);

            // Execute a PATCH because settings might not exist.
            return requestService.UpdateAsync(new[] { GraphPath.ServiceSettings, "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D" }, settings);
        }

        /// <summary>
        /// Configures the logger to log to a file with the specified settings.
        /// </summary>
        /// <param name="settings">Log file settings.</param>
        private async Task ConfigureAsync(loggingSettings settings)
        {
            // Applies the settings to log4net first, then writes them to the configuration file.
            log.ConfigureLog4Net(settings);
            UpdateConfigFile(settings.ConvertSettings(), settings.componentLogging);

            // Levels below warning, the more verbose ones, enable the logging alerts; warning and
            // above suppress them.
            if (settings.level < logLevel.warning)
            {
                await loggingAlerts.CreateAsync().ConfigureAwait(false);
            }
            else
            {
                await loggingAlerts.SuppressAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes the LoggerSettings section and, when components are given, replaces the
        /// Logging:LogLevel section with one entry per component name converted with ToCoreLevel.
        /// It then reloads so IConfiguration sees the new values.
        /// </summary>
        private void UpdateConfigFile(LoggerSettings configSettings, componentLogging[] coreLogging)
        {
            configurationFile.Set("LoggerSettings", configSettings);

            // A null array leaves the existing Logging section untouched in the file.
            if (coreLogging is not null)
            {
                var default_core = new Dictionary<string, object>
                {
                    { "LogLevel", coreLogging.ToDictionary(k => k.name, v => v.level.ToCoreLevel()) }
                };

                configurationFile.Set("Logging", default_core);
            }

            configurationFile.Reload();
        }

        /// <summary>
        /// Returns fresh entries carrying the given level, keeping only the component names. For
        /// example, [{Default, information}, {Microsoft, warning}] at level debug gives both
        /// entries debug. A null or empty input gives a single Default entry.
        /// </summary>
        private componentLogging[] UpdateCoreComponents(componentLogging[] coreLogging, logLevel logLevel)
        {
            List<componentLogging> logLevels = [];

            if (coreLogging is null || !coreLogging.Any())
            {
                logLevels.Add(new componentLogging
                {
                    name = "Default",
                    level = logLevel
                });
            }
            else
            {
                foreach (componentLogging c in coreLogging)
                {
                    logLevels.Add(new componentLogging
                    {
                        name = c.name,
                        level = logLevel
                    });
                }
            }

            return logLevels.ToArray();
        }

        /// <summary>
        /// Resolves the folder used by DumpAsync from the stored folderPath, then the configured
        /// Path, then "logs". Any error while reading the stored settings is ignored, so the
        /// fallbacks apply.
        /// </summary>
        private async Task<string> GetLogPathAsync()
        {
            // Get log file path from the database if it does exist.
            string logsFolder = null;
            try
            {
                loggingSettings settings = await GetSettingAsync().ConfigureAwait(false);
                logsFolder = settings?.folderPath;
            }
            catch { }

            return logsFolder ?? configSettings?.Path ?? "logs";
        }

        #endregion
    }
}
