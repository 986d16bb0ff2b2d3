using System.Collections.Generic;

namespace Cyverex.Api.Core.Contracts.Clients
{
    /// <summary>
    /// Client information
    /// </summary>
    public sealed class ClientInfo
    {
        /// <summary>
        /// Gets or sets the client id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the client secret.
        /// </summary>
        public string Secret { get; set; }

        /// <summary>
        /// Gets the urls.
        /// </summary>
        public List<string> Urls
        {
            // Read-only property over a list created once per instance, so it is never null and is
            // filled by adding to it.
            get { return _urls; }
        }
        private readonly List<string> _urls = new List<string>();
    }
}
