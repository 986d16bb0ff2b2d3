/*
 * Writes entries to a Windows event log and exposes its size and retention settings, while each
 * subclass supplies only the source and log names. The constructor registers the source first: it
 * deletes any source under either name that is bound to a different log, then creates SourceName
 * under LogName if it is missing. Every property access and every write opens a new EventLog
 * handle for that source and disposes of it afterwards. Off Windows, writes go to the log4net
 * logger instead.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;

using log4net;
using log4net.Repository.Hierarchy;

using System.Diagnostics;
using System.Runtime.Versioning;

namespace Cyverex.ServiceManager.Logging
{
    [SupportedOSPlatform("windows")]
    public abstract class EventLogBase : IEventLog
    {
        protected readonly ILog log;

        /// <summary>
        /// Registration runs before any subclass constructor body, so SourceName and LogName must
        /// return their values without relying on state set there.
        /// </summary>
        public EventLogBase(ILog log)
        {
            this.log = log;
            this.CreateSource();
        }

        protected abstract string SourceName { get; }

		protected abstract string LogName { get; }

		public long Size
        {
            get
            {
                using System.Diagnostics.EventLog eventLog = this.Open();
                // Size is measured in whole megabytes, using integer division with a floor of 1,
                // so 512 KB reads as 1 and 20480 KB reads as 20.
                return Math.Max(eventLog.MaximumKilobytes / 1024, 1);
            }
            set
            {
                using System.Diagnostics.EventLog eventLog = this.Open();
                // A value of 20 sets a 20480 KB limit, which then reads back as 20.
                eventLog.MaximumKilobytes = value * 1024;
            }
        }

        /// <summary>
        /// Any overflow action not matched below reads as overwriteAsNeeded.
        /// </summary>
        public eventLogRetention Retention
        {
            get
            {
                using System.Diagnostics.EventLog eventLog = this.Open();
                switch (eventLog.OverflowAction)
                {
                    case OverflowAction.DoNotOverwrite: return eventLogRetention.doNotOverwrite;
                    case OverflowAction.OverwriteOlder: return eventLogRetention.overwriteOlder;
                    case OverflowAction.OverwriteAsNeeded:
                    default: return eventLogRetention.overwriteAsNeeded;
                }
            }
            set
            {
                using System.Diagnostics.EventLog eventLog = this.Open();
                switch (value)
                {
                    case eventLogRetention.overwriteAsNeeded:
                        // The day count only matters for OverwriteOlder, so -1 fills that slot
                        // here and for DoNotOverwrite.
                        eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, -1);
                        break;

                    case eventLogRetention.overwriteOlder:
                        // Once the log is full, entries older than 365 days may be overwritten,
                        // and younger entries are kept.
                        eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteOlder, 365);
                        break;

                    case eventLogRetention.doNotOverwrite:
                        eventLog.ModifyOverflowPolicy(OverflowAction.DoNotOverwrite, -1);
                        break;
                }
            }
        }

        public void WriteEvent(severity severity, string message, params object[] args)
        {
            // The Windows event log exists only on Windows; elsewhere the entry goes to the service's log.
            if (!OperatingSystem.IsWindows())
            {
                // Off Windows, the entry is logged at Info whatever its severity, prefixed with
                // the source name, e.g. "Guardian Service: Started".
                this.log.Info($"{this.SourceName}: {message.SafeFormat(args)}");
                return;
            }

            using System.Diagnostics.EventLog eventLog = this.Open();
            eventLog.WriteEntry(message.SafeFormat(args), ConvertSeverity(severity));
        }

        public void WriteEvent(severity severity, EventLogId eventId, string message, params object[] args)
        {
            if (!OperatingSystem.IsWindows())
            {
                // The id is added to the message before formatting, so the args still fill the
                // message's placeholders and the line reads "<source>: <id>: <message>".
                this.WriteEvent(severity, $"{eventId}: {message}", args);
                return;
            }

            using System.Diagnostics.EventLog eventLog = this.Open();
            eventLog.WriteEntry(message.SafeFormat(args), ConvertSeverity(severity), (int)eventId);
        }

        private void CreateSource()
        {
            try
            {
                // This runs before the existence check, so a source left bound to another log is
                // deleted and then re-created under LogName.
                DeleteLegacySource(this.SourceName);
                DeleteLegacySource(this.LogName);

                if (!System.Diagnostics.EventLog.SourceExists(this.SourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(this.SourceName, this.LogName));
                    this.log.Warn($"Event source {this.SourceName} is created");
                }
                else
                {
                    this.log.Info($"Event source {this.SourceName} is already created");
                }
            }
            catch (Exception ex)
            {
                // The failure is logged but not rethrown, so the object is still constructed.
                this.log.Warn($"Failed to register event source {this.SourceName}: {ex.Message}");
            }

            void DeleteLegacySource(string source)
			{
				if (System.Diagnostics.EventLog.SourceExists(source))
				{
                    // Only a source bound to a different log on the local machine (".") is
                    // deleted; a source already under LogName is kept.
                    if (System.Diagnostics.EventLog.LogNameFromSourceName(source, ".") != this.LogName)
					{
                        this.log.Warn($"Deleting event source {source}");
                        System.Diagnostics.EventLog.DeleteEventSource(source, ".");
                    }
                }
            }
        }

        /// <summary>
        /// The alert levels (low, medium, high) are written as Warning because the entry types have no alert level, and any
        /// unlisted severity becomes Information.
        /// </summary>
        private System.Diagnostics.EventLogEntryType ConvertSeverity(severity severity)
        {
            switch (severity)
            {
                case severity.warning:
                case severity.low:
                case severity.medium:
                case severity.high:
                    return EventLogEntryType.Warning;

                case severity.error:
                case severity.critical:
                    return EventLogEntryType.Error;

                default:
                    return EventLogEntryType.Information;
            }
        }

        private System.Diagnostics.EventLog Open()
        {
            // Each call returns a new handle, and callers wrap it in a using so that it is
            // disposed of after a single read, write or settings change.
            return new System.Diagnostics.EventLog(this.LogName) { Source = this.SourceName };
        }
    }
}
