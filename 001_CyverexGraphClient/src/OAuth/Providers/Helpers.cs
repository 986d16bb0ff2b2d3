using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security;
using System.Net;
using System.Net.Sockets;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using System.Text;

namespace Cyverex.Graph.Client.OAuth.Providers
{
    /// <summary>
    /// Helpers for JWT claims, SecureString conversion, local ports and MSAL error text.
    /// </summary>
    internal static class Helpers
    {
        /// <summary>
        /// Decodes a Base64url encoded JWT payload and returns the parsed JSON object.
        /// </summary>
        internal static JObject ParseJwtClaims(string token)
        {
            // Returns null for empty input, for a token with fewer than two segments, and for any
            // decode or parse failure; this method never throws.
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            try
            {
                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return null;
                }

                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Restores the stripped base64 padding. Example: a 22-character payload gets 2 '='
                // characters; a length already divisible by 4 gets 0.
                int padding = (4 - payload.Length % 4) % 4;
                payload += new string('=', padding);
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                return JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a string claim from parsed JWT claims.
        /// </summary>
        internal static string GetClaim(JObject claims, string claim)
        {
            return (string)claims?[claim];
        }

        /// <summary>
        /// Resolves the user display name from parsed access token claims,
        /// falling back to the given value.
        /// </summary>
        internal static string ResolveUser(JObject claims, string fallback = null)
        {
            // Claim lookup order: the long-form name claim, then "name", then "sub", then the
            // fallback.
            return GetClaim(claims, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")
                ?? GetClaim(claims, "name")
                ?? GetClaim(claims, "sub")
                ?? fallback;
        }

        /// <summary>
        /// Converts a <see cref="SecureString"/> instance to a regular string.
        /// </summary>
        /// <param name="ss">The <see cref="SecureString"/> to convert.</param>
        /// <returns>The string.</returns>
        internal static string SecureStringToString(SecureString ss)
        {
            // The unmanaged copy is zeroed and freed in the finally block. The returned managed
            // string itself stays in memory.
            IntPtr strPtr = Marshal.SecureStringToGlobalAllocUnicode(ss);
            try
            {
                return Marshal.PtrToStringUni(strPtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(strPtr);
            }
        }

        /// <summary>
        /// Finds an available local port for the authorization code redirect URI.
        /// </summary>
        internal static int FindFreePort()
        {
            // Port 0 makes the OS pick a free port. The port is released before it returns, so
            // another process may take it before the redirect listener binds.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Extracts the error description from the response body of an <see cref="MsalServiceException"/>.
        /// Falls back to the standard message if the body is missing or not parseable.
        /// </summary>
        internal static string FormatMsalError(MsalException ex)
        {
            // Walks the inner-exception chain, and the first service exception with a body wins.
            for (Exception inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner is MsalServiceException svcEx && !string.IsNullOrWhiteSpace(svcEx.ResponseBody))
                {
                    try
                    {
                        var json = JObject.Parse(svcEx.ResponseBody);
                        var description = (string)json["error_description"] ?? (string)json["error"];
                        if (!string.IsNullOrWhiteSpace(description))
                        {
                            return description;
                        }
                    }
                    catch
                    {
                    }

                    // A body that isn't JSON, or has no error fields, is returned trimmed as is.
                    return svcEx.ResponseBody.Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(ex.ErrorCode))
            {
                return $"{ex.ErrorCode}: {ex.Message}";
            }

            return ex.Message;
        }

        /// <summary>
        /// Runs an interactive sign-in and wraps its result in a token that renews itself silently
        /// from MSAL's cache for the account that signed in; an MSAL failure becomes an
        /// <see cref="InvalidOperationException"/> with the error description.
        /// </summary>
        internal static async Task<IAccessToken> AcquireInteractiveAsync(IPublicClientApplication application,
            AcquireTokenInteractiveParameterBuilder request, string[] scope, TimeSpan expirationThreshold)
        {
            AuthenticationResult result;
            try
            {
                result = await request.ExecuteAsync().ConfigureAwait(false);
            }
            catch (MsalException exception)
            {
                throw new InvalidOperationException(FormatMsalError(exception), exception);
            }

            return new MsalAccessToken(result, async () =>
            {
                var accounts = await application.GetAccountsAsync().ConfigureAwait(false);
                return await application.AcquireTokenSilent(scope, accounts.FirstOrDefault()).ExecuteAsync().ConfigureAwait(false);
            })
            {
                ExpirationThreshold = expirationThreshold
            };
        }
    }
}
