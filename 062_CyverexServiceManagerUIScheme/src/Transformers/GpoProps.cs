/*
 * Names of the JSON fields read from GPO entries when pairing old and new values and grouping rows
 * for display.
 */
namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    internal static class GpoProps
    {
        /// <summary>
        /// Groups rows in the details list and forms half of each entry's matching key.
        /// </summary>
        public static readonly string Path = "path";
        public static readonly string Name = "name";
        /// <summary>
        /// Preferred over Name as an entry's identity when an entry carries it.
        /// </summary>
        public static readonly string UniqueId = "id";
        public static readonly string DisplayName = "displayName";
        public static readonly string Number = "number";
        public static readonly string State = "state";
        public static readonly string StringValue = "stringValue";
        public static readonly string LongNumber = "longNumber";
        public static readonly string MultiString = "multiString";
        public static readonly string Binary = "binary";
        public static readonly string AuditValue = "auditValue";
    }
}
