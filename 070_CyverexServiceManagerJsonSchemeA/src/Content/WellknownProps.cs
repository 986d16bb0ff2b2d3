using System.Linq;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content
{
    /// <summary>
    /// Well known properties.
    /// </summary>
    public static class WellknownProps
    {
        /// <summary>
        /// The hidden properties.
        /// </summary>
        public static readonly string[] HiddenProperties = new[]
        {
            "id", "objectPath", "persistentId", "linkType",
        };

        /// <summary>
        /// The hidden targets.
        /// </summary>
        public static readonly string[] HiddenTargets = HiddenProperties.Select(p => $"/{p}").ToArray();

        /// <summary>
        /// The required properties.
        /// </summary>
        public static readonly string[] RequiredProperties = new[]
        {
            "id",
            "objectPath",
            "objectType",
            "nestedType",
            "severity",
            "changeType",
            "discoveryStatus",
            "snapshotDateTime",
            "objectId",
            "disabled",
            "categories",
            "builtIn",
            "errors",
            "targetObjectType"
        };
    }
}
