namespace Cyverex.Graph.Client.OAuth.Authorization
{
    using System;
    using Cyverex.Graph.Client.Http;

    /// <summary>
    /// Base parameter class which holds parameters required by all grant flows.
    /// </summary>
    internal class GrantFlowParameters
    {
        /// <summary>
        /// Authority endpoint for acquiring token.
        /// </summary>
        public Uri Authority { get; set; }

        /// <summary>
        /// App's client Id.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Scopes requested from token.
        /// </summary>
        public string[] Scope { get; set; }

        /// <summary>
        /// Value to be sent to authorize and token endpoints indicating identity provider to authenticate against.
        /// </summary>
        public string AuthProvider { get; set; }

        /// <summary>
        /// Used to create an AuthProvider specific <see cref="IHttpClient"/>.
        /// </summary>
        public IHttpClientBuilder ClientBuilder { get; set; }

        /// <summary>
        /// Gets or sets the name of the api client.
        /// </summary>
        public string ApiClient { get; set; }

        /// <summary>
        /// Gets or sets the api client version.
        /// </summary>
        public string ApiClientVersion { get; set; }

        /// <summary>
        /// Gets or sets the api client CPU type.
        /// </summary>
        public string ApiClientCpu { get; set; }

        /// <summary>
        /// Gets or sets the operating system architecture string.
        /// </summary>
        public string ApiClientOs { get; set; }

        /// <summary>
        /// Gets or sets the count of times to retry for a 503 service unavailable.
        /// </summary>
        public int RetryCount { get; set; }
    }
}
