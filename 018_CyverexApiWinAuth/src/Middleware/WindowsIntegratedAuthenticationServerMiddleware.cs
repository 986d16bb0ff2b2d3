/*
 * Ends the OWIN pipeline for Windows-authenticated sign-in, because it never calls the next
 * middleware. An unauthenticated caller gets 403. An authenticated caller whose redirect_uri
 * matches the OAuth server's authority or one of its alternate endpoints by scheme, host and port
 * is redirected there. The redirect carries the other query parameters plus a protected,
 * XML-serialized principal as the code parameter. Without a redirect_uri, the response is left
 * untouched.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Security.Xml;
using Microsoft.Owin;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security.DataProtection;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Api.WinAuth.Middleware
{
    internal sealed class WindowsIntegratedAuthenticationServerMiddleware : OwinMiddleware
    {
        /// <summary>
        /// Serializes and protects the principal with the win-auth code protector; it is built once
        /// per middleware instance and reused for every request.
        /// </summary>
        private readonly Microsoft.Owin.Security.ISecureDataFormat<XmlPrincipal> _dataFormat;

        public WindowsIntegratedAuthenticationServerMiddleware(OwinMiddleware next) : base(next)
        {
            _dataFormat = new XmlDataFormat<XmlPrincipal>(DataProtectors.GetWinAuthCodeProtector());
        }

        public override Task Invoke(IOwinContext context)
        {
            var user = context.Authentication?.User;

            // If the user could not be authenticated.
            if (user?.Identity?.IsAuthenticated != true)
            {
                // Return a 403 status code.
                context.Response.StatusCode = 403;
            }
            // Else.
            else
            {
                // Retrieve the redirect URI from the query parameters. If specified.
                var redirectUri = context.Request.Query["redirect_uri"];
                if (string.IsNullOrEmpty(redirectUri) == false)
                {
                    // Only allow redirects back to the OAuth server (its endpoint or an alternate), which sends users here.
                    var oAuthConfig = Cyverex.Api.OAuth.Server.Configuration;
                    System.Uri target;
                    // TryCreate resolves a relative redirect_uri against the request URI, so a
                    // relative value targets this host and passes only if this host is itself
                    // listed. SchemeAndServer includes the port, so a different port is rejected.
                    if (oAuthConfig == null || !System.Uri.TryCreate(context.Request.Uri, redirectUri, out target)
                        || !new[] { oAuthConfig.Authority }.Concat(oAuthConfig.AlternateEndpoints).Any(e => System.Uri.Compare(target, new System.Uri(e), System.UriComponents.SchemeAndServer, System.UriFormat.Unescaped, System.StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        // A missing OAuth configuration, an unparsable value or an unlisted target
                        // all end with 400 and no redirect.
                        context.Response.StatusCode = 400;
                        return Task.FromResult(0);
                    }

                    // Build the URI.
                    redirectUri = GetRedirectUrl(context.Request.Query, target.AbsoluteUri, "redirect_uri");
                    redirectUri = WebUtilities.AddQueryString(redirectUri, "code", _dataFormat.Protect(XmlPrincipal.FromPrincipal(user)));

                    // Do redirect.
                    context.Response.Redirect(redirectUri);
                }
            }

            // Return.
            return Task.FromResult(0);
        }
        /// <summary>
        /// Appends each query pair except ignoreParameter, matched case-insensitively, once per
        /// value, so state=a&amp;state=b stays two parameters.
        /// </summary>
        private static string GetRedirectUrl(IReadableStringCollection query, string redirectUrl, string ignoreParameter)
        {
            var url = redirectUrl;
            foreach (var pair in query)
            {
                if (string.Equals(pair.Key, ignoreParameter, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (var value in pair.Value)
                {
                    url = WebUtilities.AddQueryString(url, pair.Key, value);
                }
            }
            return url;
        }
    }
}
