using System;

namespace Cyverex.Graph.Client.OAuth
{
    /// <summary>
    /// An error answer of a token or authorize endpoint: the OAuth error code and its description.
    /// </summary>
    public sealed class OAuthProtocolException : Exception
    {
        public OAuthProtocolException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public OAuthProtocolException(string errorCode, string message, Exception innerException) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>Gets the OAuth error code, e.g. "invalid_request".</summary>
        public string ErrorCode { get; }
    }
}
