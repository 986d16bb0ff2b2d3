/*
 * Wraps a bearer token string supplied by the caller in an ITokenProvider, without contacting any
 * server. The constructor parses the token once, reading the claims from its second dot-separated
 * segment. Every AcquireAccessTokenAsync call then returns that same AccessToken instance. Nothing
 * in this class renews the token, so the same string is sent for as long as the provider is used.
 */
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Utils;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth.Providers
{
    internal sealed class AccessTokenTokenProvider : ITokenProvider
    {
        internal AccessTokenTokenProvider(string accessToken)
        {
            ExceptionHelper.CheckArgumentNotNull(accessToken, nameof(accessToken));
            // Null is rejected just above, but Parse returns null for an empty string. An empty
            // token therefore gives a provider whose AcquireAccessTokenAsync yields a null token.
            this.Token = AccessToken.Parse(accessToken);
        }

        private AccessToken Token { get; set; }

        /// <summary>
        /// Gets the access token.
        /// </summary>
        /// <returns></returns>
        public Task<IAccessToken> AcquireAccessTokenAsync()
        {
            return Task.FromResult((IAccessToken)this.Token);
        }

        /// <summary>
        /// Represents an access token.
        /// </summary>
        public class AccessToken : IAccessToken
        {
            /// <summary>
            /// Gets or sets the access token.
            /// </summary>
            [JsonIgnore]
            public string TokenValue { get; set; }

            /// <summary>
            /// Gets or sets the tenant identifier.
            /// </summary>
            [JsonProperty("tid")]
            public string Tenant { get; set; }

            /// <summary>
            /// Gets or sets the user.
            /// </summary>
            [JsonProperty("upn")]
            public string User { get; set; }

            /// <summary>
            /// Gets the scope.
            /// </summary>
            [JsonIgnore]
            public string[] Scope
            {
                get
                {
                    // ScopeRaw holds the space-separated scp claim. For example, "read write
                    // admin" splits into three entries because empty entries are dropped. A
                    // missing or blank claim gives null, not an empty array.
                    string scopeRaw = this.ScopeRaw;
                    if (string.IsNullOrWhiteSpace(scopeRaw))
                    {
                        return null;
                    }

                    return scopeRaw.Split(
                        new[] { ' ' },
                        StringSplitOptions.RemoveEmptyEntries);
                }
            }

            /// <summary>
            /// Gets the scope.
            /// </summary>
            [JsonProperty("scp")]
            public string ScopeRaw { get; set; }

            /// <summary>
            /// Authorizes the request.
            /// </summary>
            /// <returns></returns>
            public Task<string> AuthorizeRequestAsync()
            {
                // The whole original token string follows the Bearer prefix, not only the decoded
                // payload.
                return Task.FromResult("Bearer " + this.TokenValue);
            }

            /// <summary>
            /// Parses the access token.
            /// </summary>
            /// <param name="token">The token.</param>
            /// <returns></returns>
            public static AccessToken Parse(string token)
            {
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }

                // At least two dot-separated segments are required, and only the second is
                // decoded. Too few segments throws FormatException, which is raised outside the
                // try below and so is not wrapped.
                var tokens = token.Split('.');
                if (tokens.Length < 2)
                {
                    throw new FormatException("Access Token has invalid format.");
                }

                try
                {
                    // A bad base64url segment, undecodable bytes or malformed JSON all surface as
                    // a plain Exception with the same message and the cause inside.
                    var bytes = B64UrlUtils.Base64UrlDecodeToBytes(tokens[1]);
                    var json = Encoding.UTF8.GetString(bytes);
                    var accessToken = JsonConvert.DeserializeObject<AccessToken>(json);
                    // The deserializer gives null for the JSON literal null, and that null is
                    // returned as is. Otherwise TokenValue is set to the raw token, because it is
                    // JsonIgnore and never filled from the payload.
                    if (accessToken != null)
                    {
                        accessToken.TokenValue = token;
                    }

                    return accessToken;
                }
                catch (Exception exception)
                {
                    throw new Exception("Access Token has invalid format.", exception);
                }
            }
        }
    }
}
