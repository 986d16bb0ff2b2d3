using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
#nullable enable
namespace Cyverex.ServiceManager.Schema.Contracts.Audit
{
    /// <summary>
    /// Audit Log::Audit Log Event base type
    /// </summary>
    public class auditLogEvent : entity
    {
        /// <summary>
        /// Initializes an instance of the <see cref="auditLogEvent"/>
        /// </summary>
        public auditLogEvent() { }

        /// <summary>
        /// Initializes an instance of the <see cref="auditLogEvent"/>
        /// </summary>
        /// <param name="source">Initial auditLogEvent data</param>
        public auditLogEvent(auditLogEvent source) : base(source)
        {
        }
        
        
        /// <summary>
        /// When the audit record was created
        /// </summary>
        [System, DefaultSet, Generated(Option = GeneratedOption.Insert)]
        public DateTime createdDateTime { get => GetMember<DateTime>(); set => SetMember(value); }
        
        /// <summary>
        /// Activity timestamp.
        /// </summary>
        [System, DefaultSet]
        public DateTime activityDateTime { get => GetMember<DateTime>(); set => SetMember(value); }
        
        /// <summary>
        /// Operation being performed
        /// </summary>
        [System, DefaultSet]
        public string? activityDisplayName { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Operation being performed
        /// </summary>
        [System, DefaultSet]
        public string? operation { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Activity category.
        /// </summary>
        [System, DefaultSet]
        public string? category { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Activity correlation Id.
        /// </summary>
        [System]
        public string? correlationId { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Object Id of entity that initiated activity.
        /// </summary>
        [System]
        public string? initiatorId { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Display name for Initiator depending on type of record(eg. user display name)
        /// </summary>
        [System, DefaultSet, AnrSet]
        public string? initiatorName { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Type of entity that initiated activity.
        /// </summary>
        [System]
        public string? initiatorType { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Display name of the source of the activity
        /// </summary>
        [System, DefaultSet, AnrSet]
        public string? sourceName { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Source id.
        /// </summary>
        [System]
        public string? sourceId { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Target id.
        /// </summary>
        [System]
        public string? targetId { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Target linked object id.
        /// </summary>
        [System]
        public string? linkedTargetId { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Target display name
        /// </summary>
        [System, DefaultSet, AnrSet]
        public string? targetName { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Target type.
        /// </summary>
        [System, DefaultSet]
        public string? targetType { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// List of changed properties for update operation, otherwise null.
        /// </summary>
        [System, DefaultSet]
        public string?[]? modifiedProperties { get => GetMember<string[]?>(); set => SetMember(value); }
        
        /// <summary>
        /// Record type.
        /// </summary>
        [System]
        public int recordType { get => GetMember<int>(); set => SetMember(value); }
        
        /// <summary>
        /// Workflow result.
        /// </summary>
        [System]
        public string? result { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Workflow
        /// </summary>
        [System]
        public string? workload { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Unlike the other members, this carries only the System marker, so it is absent from the
        /// default selection set.
        /// </summary>
        [System]
        public objectChangeType changeType { get => GetMember<objectChangeType>(); set => SetMember(value); }
        
        /// <summary>
        /// Carries no System or DefaultSet marker, so it is neither flagged as system-managed nor
        /// returned in the default selection set.
        /// </summary>
        public keyValuePair[]? additionalDetails { get => GetMember<keyValuePair[]>(); set => SetMember(value); }
        
        /// <summary>
        /// Per-change history for the audited object; like additionalDetails it has no attribute
        /// markers and may be null.
        /// </summary>
        public historyRecord[]? changeRecords { get => GetMember<historyRecord[]>(); set => SetMember(value); }
        
        public override string ToString()
        {
            // Formats only the fields useful for identifying a record in logs; unset string
            // members print as empty text, and the dates and recordType print their default
            // values.
            return $"Time:{activityDateTime} Type: {recordType} Op: {activityDisplayName} Target: {targetName} Initiator: {initiatorName} TargetId: {targetId} LinkId: {linkedTargetId}";
        }
    }
}

#nullable restore
