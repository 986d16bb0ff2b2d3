/*
 * Property name constants for audit log records: activity time, target, linked target, initiator,
 * source, record type, operation, change type, result, category, modified properties, correlation
 * id and additional details. They keep readers and writers on one set of camelCase keys.
 */
namespace Cyverex.ServiceManager.Audit.Models
{
    public static class AuditLogProps
    {
        public const string ActivityDateTime = "activityDateTime";
        public const string TargetId = "targetId";
        public const string TargetName = "targetName";
        public const string TargetType = "targetType";
        public const string LinkedTargetId = "linkedTargetId";
        public const string Result = "result";
        public const string SourceId = "sourceId";
        public const string InitiatorType = "initiatorType";
        public const string RecordType = "recordType";
        public const string ActivityDisplayName = "activityDisplayName";
        public const string Operation = "operation";
        public const string ChangeType = "changeType";
        public const string Category = "category";
        public const string SourceName = "sourceName";
        public const string AdditionalDetails = "additionalDetails";
        public const string InitiatorId = "initiatorId";
        public const string InitiatorName = "initiatorName";
        public const string ModifiedProperties = "modifiedProperties";
        public const string CorrelationId = "correlationId";
    }
}
