using Cyverex.Graph.Client.OAuth.Providers.Oidc;

namespace Cyverex.Graph.Client.OAuth.Providers.Oidc.WebUi
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;

    using Microsoft.Identity.Client.Extensibility;

    /// <summary>
    /// Legacy federated login via Windows Integrated Authentication (WIA).
    /// It sends a GET request to the authorization endpoint with the default network credential and extracts
    /// the authorization code from the redirect URI in the response.
    /// </summary>
    internal sealed class WindowsIntegratedWebUi : ICustomWebUi
    {
        /// <summary>Maximum number of redirect hops to follow before giving up.</summary>
        private const int MaxRedirects = 20;

        /// <summary>
        /// Sends a GET to <paramref name="authorizationUri"/> using the current Windows user's
        /// credentials and follows redirects until the callback containing the authorization
        /// code is reached.
        /// </summary>
        /// <param name="authorizationUri">The authorization endpoint URI.</param>
        /// <param name="redirectUri">The expected redirect URI (e.g. https://adfs.contoso.com/...).</param>
        /// <param name="cancellationToken">Propagated from MSAL for timeout / cancellation support.</param>
        /// <returns>The full callback URI containing the authorization code.</returns>
        public async Task<Uri> AcquireAuthorizationCodeAsync(
            Uri authorizationUri,
            Uri redirectUri,
            CancellationToken cancellationToken)
        {
            // The HttpClientHandler must use the process's identity as the default credential
            // so that the KDC ticket (obtained at logon) is automatically forwarded to the
            // federation service via WIA.
            var handler = new HttpClientHandler
            {
                UseDefaultCredentials = true,

                // Disable auto-redirect so we can inspect each Location header ourselves.
                AllowAutoRedirect = false,
            };

            // Disposing the client also disposes the handler, so the handler is not disposed
            // separately.
            using var client = new HttpClient(handler);
            var currentUri = authorizationUri;
            int hop = 0;

            // Each loop pass makes one request and counts one hop, so the callback must show up
            // within MaxRedirects responses, that is, 20.
            while (hop < MaxRedirects)
            {
                // Only headers are read, since just the status and Location are needed and bodies
                // are never read.
                using var response = await client
                    .GetAsync(currentUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);

                if (IsRedirect(response.StatusCode))
                {
                    // A redirect without a Location header cannot be followed and ends the flow.
                    var location = response.Headers.Location
                        ?? throw new InvalidOperationException(
                            string.Format(Resources.WiaRedirectNoLocationHeader, currentUri));

                    if (!location.IsAbsoluteUri)
                    {
                        // A relative Location is resolved against the URI that sent it, not
                        // against the first authorization URI.
                        location = new Uri(currentUri, location);
                    }

                    // The authorization server eventually redirects to a URI that carries
                    // either "code" (success) or "error" (OAuth error). Detect both.
                    if (IsCallbackUri(location, redirectUri))
                    {
                        // A callback with neither error nor code is still returned; MSAL is left
                        // to reject it.
                        var query = HttpUtility.ParseQueryString(location.Query);
                        string error = query["error"];

                        if (!string.IsNullOrEmpty(error))
                        {
                            string description = query["error_description"];
                            string uri = query["error_uri"];
                            // The error is thrown without making any further request to the
                            // callback URI.
                            throw new OAuthException(error, description, uri);
                        }

                        // Auth code present – return it to MSAL.
                        return location;
                    }

                    // Only 301, 302, 303 and 307 are followed; any other status, 308 included,
                    // reaches the unexpected-status branch.
                    currentUri = location;
                }
                else if (response.IsSuccessStatusCode)
                {
                    // 200 OK with no callback URI – unusual but can happen if the server
                    // renders an error page directly.
                    throw new InvalidOperationException(
                        string.Format(Resources.WiaServerReturnedSuccessNoCallback, (int)response.StatusCode, currentUri));
                }
                else
                {
                    throw new InvalidOperationException(
                        string.Format(Resources.WiaUnexpectedHttpStatus, (int)response.StatusCode, currentUri));
                }

                hop++;
            }

            throw new InvalidOperationException(
                string.Format(Resources.WiaExceededMaxRedirects, MaxRedirects, currentUri));
        }

        private static bool IsRedirect(HttpStatusCode status) =>
            status == HttpStatusCode.Found ||
            status == HttpStatusCode.MovedPermanently ||
            status == HttpStatusCode.SeeOther ||
            status == HttpStatusCode.TemporaryRedirect;

        private static bool IsCallbackUri(Uri location, Uri redirectUri) =>
            string.Equals(
                location.GetLeftPart(UriPartial.Path).TrimEnd('/'),
                redirectUri.GetLeftPart(UriPartial.Path).TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase);
    }
}
