using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The policy manager's host. Main runs it as a Windows service, or, with /console, in the console until a
    /// key is pressed; "PSSession &lt;id&gt; &lt;log&gt;" runs a rule execution session worker (SessionsManager starts
    /// those). It also holds the process-wide log (NLog, written to the log folder only while debug logging is on)
    /// and the event log source.
    /// </summary>
    public partial class PolicyManagerWindowsService : ServiceBase
    {
        // the session worker, the services and their host: PolicyManagerWindowsService.Start.cs
        static partial void RunSession(string[] args, ref bool handled);
        partial void StartServices(string[] args);
        partial void StopServices();

        public static string _eventSource = "Daltator Administration Service";
        public static string DebugLogName = "DebugLog.log";

        public static readonly string AssemblyProduct =
            ((AssemblyProductAttribute)Attribute.GetCustomAttribute(typeof(PolicyManagerWindowsService).Assembly, typeof(AssemblyProductAttribute)))?.Product
            ?? "Cyverex.PolicyManager";

        private static readonly Logger _log = LogManager.GetLogger("PolicyManager");
        private static string _debugLevel = "Off";

        public PolicyManagerWindowsService()
        {
            ServiceName = _eventSource;
        }

        public static int Main(string[] args)
        {
            var handled = false;
            RunSession(args, ref handled);
            if (handled)
                return 0;

            using (var service = new PolicyManagerWindowsService())
            {
                if (args.Any(a => string.Equals(a, "/console", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-console", StringComparison.OrdinalIgnoreCase)))
                {
                    EnableDisableLog(DebugLogName, "Trace");
                    service.OnStart(args);
                    Console.WriteLine($"{_eventSource} is running. Press Enter to stop.");
                    Console.ReadLine();
                    service.OnStop();
                }
                else
                {
                    Run(service);
                }
            }
            return 0;
        }

        protected override void OnStart(string[] args)
        {
            _log.Info("{0} starting", _eventSource);
            StartServices(args);
            _log.Info("{0} started", _eventSource);
        }

        protected override void OnStop()
        {
            StopServices();
            _log.Info("{0} stopped", _eventSource);
        }

        public static Logger GetLog()
        {
            return _log;
        }

        public static void WriteEventLog(string message, int eventId, EventLogEntryType type = EventLogEntryType.Information, params object[] args)
        {
            var text = args != null && args.Length > 0 ? string.Format(message, args) : message;
            try
            {
                EventLog.WriteEntry(_eventSource, text, type, eventId);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "WriteEventLog | ");
            }
        }

        /// <summary>An event with data attached in its raw data field (UTF-8), for texts too long for the message.</summary>
        public static void WriteEventLog(string message, int eventId, string rawData, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(_eventSource, message, type, eventId, 0, System.Text.Encoding.UTF8.GetBytes(rawData ?? string.Empty));
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "WriteEventLog | ");
            }
        }

        public static string GetLogPathDir()
        {
            return GetDataStoreDirectory("AdminAssistant", "Logs");
        }

        /// <summary>The folder under the machine's common application data, created when missing.</summary>
        public static string GetDataStoreDirectory(params string[] parts)
        {
            var dir = Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyverex Software" }.Concat(parts).ToArray());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetDebugLevel()
        {
            return _debugLevel;
        }

        public static bool IsExtenedDebugLevel()
        {
            return string.Equals(_debugLevel, "Trace", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLoggingEnabled(out string level)
        {
            level = _debugLevel;
            return !string.Equals(_debugLevel, "Off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Writes the log to <paramref name="fileName"/> in the log folder at the current level (or <paramref name="level"/>); "Off" stops it.</summary>
        public static void EnableDisableLog(string fileName, string level = null)
        {
            if (level != null)
                _debugLevel = level;

            var config = new LoggingConfiguration();
            if (IsLoggingEnabled(out var current))
            {
                var file = new FileTarget("debug")
                {
                    FileName = Path.Combine(GetLogPathDir(), fileName),
                    Layout = "${longdate} ${processid} ${threadid} ${level:uppercase=true} ${message} ${exception:format=tostring}"
                };
                config.AddRule(LogLevel.FromString(current), LogLevel.Fatal, file);
            }
            LogManager.Configuration = config;
        }
    }
}
