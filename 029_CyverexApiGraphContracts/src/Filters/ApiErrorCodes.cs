namespace Cyverex.Api.Graph.Contracts.Filters {
    /// <summary>
    /// Error codes put into the ODataError responses written by the exception filter.
    /// </summary>
    public static class ApiErrorCodes {

        /// <summary>
        /// Unspecified error code.
        /// </summary>
        public const string RequestUnspecified = "Request_Unspecified";

        /// <summary>
        /// Request error code for a resource that does not exist.
        /// </summary>
        public const string RequestResourceNotFound = "Request_ResourceNotFound";

        /// <summary>
        /// Request error code when multiple versions of the same resource were found for the given request.
        /// </summary>
        public const string RequestMultipleResourcesFound = "Request_MultipleResourcesFound";
    }
}
