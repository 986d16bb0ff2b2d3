using System.Collections.Generic;

namespace Cyverex.Api.Core.Contracts
{
    /// <summary>
    /// Cyverex server configuration information.
    /// </summary>
    public sealed class GraphServerConfig
    {
        /// <summary>
        /// authority
        /// </summary>
        public string Authority { get; set; }

        /// <summary>
        /// endpoint
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// Gets the alternate endpoints.
        /// </summary>
        public List<string> AlternateEndpoints
        {
            // The list is created once per instance and has no setter, so callers add to it rather
            // than replace it; it is never null.
            get { return _alternateEndpoints; }
        }
        private readonly List<string> _alternateEndpoints = new List<string>();
    }
}
