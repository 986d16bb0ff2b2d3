using System;
using System.Collections.Generic;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OAuth
{
    /// <summary>
    /// OAuth authorize response
    /// </summary>
    public sealed class OAuthAuthorizeResponse
    {
        /// <summary>
        /// OAuth authorization code 
        /// </summary>
        public String Code { get; set; }
    }

    /// <summary>
    /// A refresh token model
    /// </summary>
    public sealed class RefreshTokenConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// Constructs a new instance of a refresh token model
        /// </summary>
        /// <param name="tokenEndpoint">The oauth token endpoint</param>
        /// <param name="clientId">The client id</param>
        /// <param name="scope">The scope</param>
        /// <param name="refreshToken">The refresh token</param>
        /// <param name="clientBuilder">The client builder</param>
        public RefreshTokenConnectionParameters(Uri tokenEndpoint, String clientId, String[] scope, String refreshToken, IHttpClientBuilder clientBuilder)
            : base(GrantType.RefreshToken, false, tokenEndpoint, clientId, scope, null, clientBuilder)
        {
            // validate arguments
            ExceptionHelper.CheckArgumentNotNull(refreshToken, "refreshToken");

            // save state
            this.RefreshToken = refreshToken;
        }

        /// <summary>
        /// The refresh token
        /// </summary>
        public String RefreshToken { get; private set; }
    }

    /// <summary>
    /// Models an OAuth request
    /// </summary>
    internal sealed class OAuthRequest
    {
        /// <summary>
        /// The headers
        /// </summary>
        private readonly Dictionary<String, String> _headers = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The query
        /// </summary>
        private readonly Dictionary<String, String> _query = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The body
        /// </summary>
        private readonly Dictionary<String, String> _body = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The authority of the request
        /// </summary>
        public Uri Authority { get; set; }

        /// <summary>
        /// The headers
        /// </summary>
        public Dictionary<String, String> Headers
        {
            get
            {
                // The same dictionary is returned on every read. Callers fill headers by mutating
                // it, and keys are matched case-insensitively.
                return this._headers;
            }
        }

        /// <summary>
        /// The query
        /// </summary>
        public Dictionary<String, String> Query
        {
            get
            {
                // The same dictionary is returned on every read. Keys are matched
                // case-insensitively, so "Scope" and "scope" are one entry.
                return this._query;
            }
        }

        /// <summary>
        /// The body
        /// </summary>
        public Dictionary<String, String> Body
        {
            get
            {
                // The same dictionary is returned on every read, with case-insensitive keys, so a
                // later Add under a key differing only in case throws.
                return this._body;
            }
        }
    }
}
