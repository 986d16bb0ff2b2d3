/*
 * Shared string constants: error code identifiers for unspecified requests and for lookups finding
 * no resource or several, plus the API namespace.
 */
namespace Cyverex.Api.Graph
{
    public static class ApiErrorCodes
    {
        public const string RequestUnspecified = "Request_Unspecified";
        public const string RequestResourceNotFound = "Request_ResourceNotFound";
        public const string RequestMultipleResourcesFound = "Request_MultipleResourcesFound";
    }

    public static class Constants
    {
        public const string Namespace = "cyverex.graph";
    }
}
