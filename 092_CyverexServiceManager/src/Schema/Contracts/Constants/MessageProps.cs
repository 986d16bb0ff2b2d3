/*
 * Property-name strings for log messages. Source, target and host each come as a name plus id
 * pair. The rest cover text, severity, execution path and depth, parameters, resource id, errors
 * and parent id.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class MessageProps
    {
        public const string Source = "source";

        public const string SourceId = "sourceId";

        public const string Target = "target";

        public const string TargetId = "targetId";

        public const string Host = "host";

        public const string HostId = "hostId";

        public const string Message = "message";

        /// <summary>
        /// The constant is CreationDateTime, but the stored name is createdDateTime.
        /// </summary>
        public const string CreationDateTime = "createdDateTime";

        public const string Severity = "severity";

        public const string ExecutionPath = "executionPath";

        public const string ExecutionDepth = "executionDepth";

        public const string Parameters = "parameters";

        public const string ResourceId = "resourceId";

        public const string Errors = "errors";

        public const string ParentId = "parentId";
    }
}
