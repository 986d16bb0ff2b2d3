/*
 * Abstract base for converted Windows log entries: each subtype supplies its Category, while the
 * event constructor copies the event id, record id, computer name and creation time from the
 * parsed event's System block.
 */
using Cyverex.ServiceManager.Audit.Contracts.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Net.NetworkInformation;
using System.Xml.Serialization;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public abstract class EventLogEntry
    {
        public abstract string Category { get; }

        public LogType Type { get; set; }

        public DateTime GeneratedDateTime { get; set; }
        public long EventId { get; set; }
        public long EventRecordId { get; set; }
        public string MachineName { get; set; }
        public string Message { get; set; }

        public EventLogEntry()
        {
        }
        /// <summary>
        /// Expects evt.System and its TimeCreated to be set, because a missing one throws
        /// NullReferenceException.
        /// </summary>
        public EventLogEntry(Event evt)
        {
            this.EventId = evt.System.EventID;
            this.EventRecordId = evt.System.EventRecordID;
            this.MachineName = evt.System.Computer;
            this.GeneratedDateTime = evt.System.TimeCreated.SystemTime;
        }
    }
}
