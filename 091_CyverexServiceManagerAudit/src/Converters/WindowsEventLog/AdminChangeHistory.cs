/*
 * Models administrative change history records. AdminChangeHistoryEvent carries the changed
 * object, initiator and correlation fields, plus per-property before and after values held in
 * AdminModifiedProperty. The parameterless constructor leaves everything unset for callers that
 * fill the properties directly. The Event constructor only runs the base conversion and sets none
 * of this class's own properties.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class AdminModifiedProperty
    {
        public string Property { get; set; }
        /// <summary>
        /// Before and after values are held as object, so their runtime type depends on whoever
        /// fills them.
        /// </summary>
        public object PreviousValue { get; set; }
        public object NewValue { get; set; }
    }

    public class AdminChangeHistoryEvent : EventLogEntry
    {
        public AdminChangeHistoryEvent()
        {

        }
        public AdminChangeHistoryEvent(Event evt) : base(evt)
        {

        }

        public string Action { get; set; }
        public string ObjectName { get; set; }
        public string ObjectClass { get; set; }
        public string ObjectId { get; set; }
        public string ObjectPath { get; set; }
        public string OperationType { get; set; }
        public string CorrelationId { get; set; }
        public string ClientIP { get; set; }
        public string InitiatorId { get; set; }
        public string Initiator { get; set; }
        public string Comment { get; set; }
        public string WorkItemId { get; set; }
        public string Timestamp { get; set; }
        public string RuleId { get; set; }
        public AdminModifiedProperty[] ModifiedProperties { get; set; }

        public override string Category => "Admin Change History";

        /// <summary>
        /// One-line summary for logs; unset fields print as empty text.
        /// </summary>
        public override string ToString()
        {
            return $"Initiator: {Initiator} ObjectName: {ObjectName} ObjectId: {ObjectId} OperationType: {OperationType}";
        }
    }
}
