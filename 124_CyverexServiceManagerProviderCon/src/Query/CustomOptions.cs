namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Names of custom query options; the values are the exact option keys, so renaming them
    /// changes what requests must send.
    /// </summary>
    public static class CustomOptions
    {
        /// <summary>
        /// Identifies the connection to be used for a request.
        /// </summary>
        public const string csmclient = "csmclient";

        /// <summary>
        /// Seconds to wait for the completion of an operation.
        /// </summary>
        public const string requestTimeout = "requestTimeout";

        /// <summary>
        /// Identifies whether the request should be validated or not.
        /// </summary>
        public const string skipValidation = "skipValidation";
        
        /// <summary>
        /// Identifies the filter scenario for a search request.
        /// </summary>
        public const string searchSessionId = "searchSessionId";

		/// <summary>
		/// When set to true the operation could not be interrupted.
		/// </summary>
        public const string backup = "backup";

		/// <summary>
		/// When received via a search request, it will indicate the desired degree of parallelism.
        /// </summary>
		public const string parallelismDegree = "parallelismDegree";
    }
}
