/*
 * Holds the property-name strings for history records, plus helpers that add, detect or strip an
 * _added or _removed suffix on a property name. The helpers all share RemovedSign and AddedSign,
 * so a name built by MakeAdded or MakeRemoved is recognised by IsAdded, IsRemoved and IsModified,
 * and RemoveModifiedPostfix turns it back. Null or empty names test false and pass through the
 * Make and RemoveModifiedPostfix helpers unchanged.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class HistoryRecordProps
    {
        public const string ChangeType = "changeType";
        public const string Severity = "severity";
        public const string CorrelationId = "correlationId";
        public const string ObjectId = "objectId";
        public const string ModifiedProperties = "modifiedProperties";
        public const string AuditDateTime = "auditDateTime";
        public const string EventDateTime = "eventDateTime";
        public const string AuditCategories = "auditCategories";
        public const string InitiatorName = "initiatorName";
        public const string InitiatorId = "initiatorId";
        public const string Initiator = "initiator";
        public const string CheckPointId = "checkPointId";
        public const string OriginatingSystemId = "originatingSystemId";
        public const string AuditLogId = "auditLogId";
        /// <summary>
        /// original property name was auditKind
        /// </summary>
        public const string Kind = "kind";
        public const string Alerts = "alerts";
        public const string LastStateId = "lastStateId";
        public const string DiscoveryStatus = "discoveryStatus";
        public const string OriginatingSource = "originatingSource";
        public const string TargetObject = "targetObject";
        public const string ModifiedValues = "modifiedValues";
        public const string NestedType = "nestedType";
        public const string NestedDisplayType = "nestedDisplayType";
        public const string ModifiedPropertyNames = "modifiedPropertyNames";
        public const string Restored = "restored";
        public const string TargetObjectName = "targetObjectName";
        public const string Flags = "flags";
        public const string TargetObjectLocations = "targetObjectLocations";
        public const string TargetObjectLocationIds = "targetObjectLocationIds";
        public const string Parameters = "parameters";
        /// <summary>
        /// These are the suffixes that the Make helpers append and that the Is helpers and
        /// RemoveModifiedPostfix look for.
        /// </summary>
        public const string RemovedSign = "_removed";
        public const string AddedSign = "_added";
        public const string OriginatingSourceName = "originatingSourceName";

        public static bool IsRemoved(string propName)
        {
            return !string.IsNullOrEmpty(propName) && propName.EndsWith(RemovedSign);
        }

        public static bool IsAdded(string propName)
        {
            return !string.IsNullOrEmpty(propName) && propName.EndsWith(AddedSign);
        }

        public static bool IsModified(string propName)
        {
            // True only for a name that ends in one of the two suffixes, so a plain name such as
            // displayName gives false.
            return IsRemoved(propName) || IsAdded(propName);
        }

        public static string MakeRemoved(string propName)
        {
            if (string.IsNullOrEmpty(propName))
            {
                return propName;
            }

            // An existing suffix is not checked for: MakeRemoved on members_removed gives
            // members_removed_removed.
            return propName + RemovedSign;
        }

        public static string MakeAdded(string propName)
        {
            if (string.IsNullOrEmpty(propName))
            {
                return propName;
            }

            return propName + AddedSign;
        }

        public static string RemoveModifiedPostfix(string propName)
        {
            if (string.IsNullOrEmpty(propName))
            {
                return propName;
            }

            // Only one suffix is stripped, and the removed suffix is checked first: members_added
            // gives members, and members_added_removed gives members_added.
            if (IsRemoved(propName))
            {
                return propName.Remove(propName.Length - RemovedSign.Length);
            }

            if (IsAdded(propName))
            {
                return propName.Remove(propName.Length - AddedSign.Length);
            }

            return propName;
        }
    }
}
