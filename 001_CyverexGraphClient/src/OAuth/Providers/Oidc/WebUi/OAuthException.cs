namespace Cyverex.Graph.Client.OAuth.Providers.Oidc.WebUi
{
    using System;

    /// <summary>
    /// Exception for OAuth's error responses.
    /// </summary>
    public sealed class OAuthException : Exception
    {
        /// <summary>Gets the OAuth error code.</summary>
        public string ErrorCode { get; }

        /// <summary>Gets the OAuth error description.</summary>
        public string ErrorDescription { get; }

        /// <summary>Gets the OAuth error URI (optional, reference provided by the server).</summary>
        public string ErrorUri { get; }

        public OAuthException(string errorCode, string errorDescription, string errorUri) : base(BuildMessage(errorCode, errorDescription, errorUri))
        {
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
            ErrorUri = errorUri;
        }

        private static string BuildMessage(string errorCode, string errorDescription, string errorUri)
        {
            var builder = new System.Text.StringBuilder();

            // A null description shows as empty text in the formatted message; the "no
            // description" fallback exists only on the HTML page.
            builder.AppendLine(string.Format(Resources.OAuthErrorFormat, errorCode, errorDescription));

            if (!string.IsNullOrEmpty(errorUri))
            {
                builder.AppendLine(string.Format(Resources.OAuthErrorSeeUri, errorUri));
            }

            // TrimEnd with an empty array trims whitespace, which removes the newline left by the
            // last AppendLine.
            return builder.ToString().TrimEnd(Array.Empty<char>());
        }
    }
}
