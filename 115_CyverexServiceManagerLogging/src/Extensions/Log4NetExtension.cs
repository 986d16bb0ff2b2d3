/*
 * Configures the log4net logger from settings. ConfigureLog4Net builds the log path with
 * ExpandPath and creates the folder if it is missing. It then replaces the logger's appenders with
 * a size-rolling main file and, when error logging is on, a second file that takes only Error and
 * above. Both files share one pattern layout. The loggingSettings overload first maps the stored
 * record through ConvertSettings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Layout.Pattern;
using Cyverex.ServiceManager.Logging.Contracts.Settings;
using log4net.Repository.Hierarchy;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cyverex.ServiceManager.Logging.Extensions
{
    public static partial class Log4NetExtension
    {
        /// <summary>
        /// The main file is &lt;expanded Path&gt;\&lt;FileName&gt;.log; calling this again replaces
        /// the earlier setup because all appenders are removed first.
        /// </summary>
        internal static void ConfigureLog4Net(this ILog log, LoggerSettings settings)
        {
            var logger = log.Logger as Logger;

            string infoFilename = Path.Combine(settings.Path.ExpandPath(), settings.FileName) + ".log";
            var realPath = Path.GetDirectoryName(infoFilename);
            if (!Directory.Exists(realPath))
            {
                // The access rules are set only when this call creates the folder; a folder that
                // already exists keeps its permissions.
                Directory.CreateDirectory(realPath!);
                // The access rules are Windows ACLs; elsewhere the new folder keeps the default
                // permissions.
                if (OperatingSystem.IsWindows())
                {
                    // Gives the current process identity full control and everyone read access,
                    // both inherited by the files and subfolders created inside.
                    FileSystemAccessRule writeAccess = new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                    FileSystemAccessRule readAccess = new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null), /*Ids sid world*/
                        FileSystemRights.Read,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                    DirectoryInfo dInfo = new DirectoryInfo(realPath);
                    DirectorySecurity dSecurity = dInfo.GetAccessControl();
                    dSecurity.AddAccessRule(writeAccess);
                    dSecurity.AddAccessRule(readAccess);
                    dInfo.SetAccessControl(dSecurity);
                }
            }

            // LevelMap returns null for an unknown name, so an unrecognised Level falls back to
            // All and everything is logged.
            var level = logger.Repository.LevelMap[settings.Level] ?? Level.All;
            // Remove any existing appenders
            logger.RemoveAllAppenders();

            var appender = new RollingFileAppender();
            var patternLayout = new PatternLayout()
            {
                ConversionPattern = settings.Pattern
            };
            // Registering "level" replaces the built-in %level converter with LevelConverter;
            // ActivateOptions must run after the pattern and the converter are set.
            patternLayout.AddConverter("level", typeof(LevelConverter));
            patternLayout.ActivateOptions();

            appender.AppendToFile = true;
            appender.File = infoFilename;
            appender.Layout = patternLayout;
            appender.MaxSizeRollBackups = settings.MaxFileCount;
            appender.MaximumFileSize = settings.MaxFileSize;
            // Rolls by size with a fixed active file name; the backup number goes before .log, and
            // a positive CountDirection gives newer backups higher numbers.
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            appender.StaticLogFileName = true;
            appender.ImmediateFlush = true;
            // MinimalLock holds the file only while each event is written, and ImmediateFlush
            // writes each event out at once, so the files can be read between writes.
            appender.LockingModel = new FileAppender.MinimalLock();

            appender.PreserveLogFileNameExtension = true;
            appender.CountDirection = 1;

            // Setting both the threshold and the logger level drops events below the configured
            // level before they reach any appender.
            appender.Threshold = level;
            appender.ActivateOptions();
            logger.AddAppender(appender);
            logger.Level = level;

            //create error appender if enabled
            if (settings.ErrorsEnabled)
            {
                appender = new RollingFileAppender();
                string errorsFilename = Path.Combine(settings.Path.ExpandPath(), settings.ErrorsFileName) + ".log";
                appender.AppendToFile = true;
                appender.File = errorsFilename;
                appender.Layout = patternLayout;
                appender.MaxSizeRollBackups = settings.ErrorsMaxFileCount;
                appender.MaximumFileSize = settings.ErrorsMaxFileSize;
                appender.RollingStyle = RollingFileAppender.RollingMode.Size;
                appender.StaticLogFileName = true;
                appender.ImmediateFlush = true;
                appender.LockingModel = new FileAppender.MinimalLock();

                appender.PreserveLogFileNameExtension = true;
                appender.CountDirection = 1;

                appender.Threshold = Level.Error;
                appender.ActivateOptions();
                logger.AddAppender(appender);

                // Lowers a logger level stricter than Error so error events still reach this
                // appender; e.g. Fatal becomes Error, while the main appender's Fatal threshold
                // still keeps errors out of the main file.
                if (logger.Level > Level.Error)
                    logger.Level = Level.Error;
            }

            // Make sure the logger is enabled (this might also be necessary)
            logger.Repository.Configured = true;
        }

        internal static void ConfigureLog4Net(this ILog log, loggingSettings settings)
        {
            LoggerSettings loggerSettings = ConvertSettings(settings);
            log.ConfigureLog4Net(loggerSettings);
        }

        /// <summary>
        /// Stored logging settings in log4net form; a value the record leaves empty keeps the
        /// LoggerSettings default.
        /// </summary>
        public static LoggerSettings ConvertSettings(this loggingSettings settings)
        {
            // Starting from a new LoggerSettings supplies the defaults used for null values and
            // for zero or negative file counts; Level and ErrorsEnabled are always copied.
            var result = new LoggerSettings();
            result.Path = settings.folderPath ?? result.Path;
            result.Pattern = settings.logPattern ?? result.Pattern;
            result.Level = settings.level.ToLog4NetLevel();
            result.MaxFileSize = settings.maxFileSize ?? result.MaxFileSize;
            result.MaxFileCount = settings.maxFileCount > 0 ? settings.maxFileCount : result.MaxFileCount;
            result.ErrorsMaxFileSize = settings.errorsLogMaxFileSize ?? result.ErrorsMaxFileSize;
            result.ErrorsMaxFileCount = settings.errorsLogsMaxFileCount > 0 ? settings.errorsLogsMaxFileCount : result.ErrorsMaxFileCount;
            result.ErrorsEnabled = settings.errorsLogsEnabled;
            return result;
        }

        /// <summary>
        /// Null stays null; after environment variables are expanded, a relative path is resolved
        /// against the executing assembly's folder, e.g. "Logs" becomes "&lt;assembly
        /// folder&gt;\Logs".
        /// </summary>
        public static string ExpandPath(this string path)
        {
            if (path == null)
                return null;
            path = Environment.ExpandEnvironmentVariables(path) ?? "";
            if (!Path.IsPathRooted(path))
            {
                var location = Assembly.GetExecutingAssembly().Location;
                path = Path.Combine(Path.GetDirectoryName(location), path);
            }

            return path;
        }

        internal sealed class LevelConverter : PatternLayoutConverter
        {
            protected override void Convert(TextWriter writer, LoggingEvent logEvent)
            {
                // Writes only the first character of the level name, e.g. W for WARN.
                writer.Write(logEvent.Level.Name.FirstOrDefault());
            }
        }
    }
}
