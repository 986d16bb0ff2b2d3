using System;
using System.Text;

using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Environment;
using Cyverex.Graph.PowerShell.Configuration;

namespace Cyverex.Graph.PowerShell.Misc
{
    internal static class AdminServiceHelper
    {
        internal static GraphEnvironment DiscoverEnvironment(Uri url)
        {
            try
            {
                var data = HttpClientHelper.GetStringAsync(url, HttpClientBuilderFactory.GetDefault(GlobalConfiguration.HttpClientTimeout, GlobalConfiguration.HttpClientRetryCount)).ConfigureAwait(false).GetAwaiter().GetResult();
                var oidc = OpenIdConfiguration.FromString(data);
                return GraphEnvironment.GetEnvironment(
                    new Uri(oidc.AuthorityEndpoint),
                    new Uri(oidc.AuthorizationEndpoint),
                    new Uri(oidc.TokenEndpoint),
                    new Uri(oidc.CyverexGraphEndpoint));
            }
            catch (Exception ex)
            {
                throw new Exception(GetErrorDetails(ex), ex);
            }
        }

        /// <summary>
        /// Discovers Cyverex API environment from a full OIDC-discovery URL of any issuer.
        /// </summary>
        /// <param name="oidcUrl">Full discovery URL ending with .well-known/openid-configuration.</param>
        /// <returns>
        /// GraphEnvironment for the remote issuer. The Authority endpoint is the discovery-URL base
        /// (scheme://host[:port]); the CyverexGraph endpoint defaults to the same base unless the OIDC
        /// document publishes an explicit CyverexGraphEndpoint.
        /// </returns>
        internal static GraphEnvironment DiscoverOidcEnvironment(Uri oidcUrl)
        {
            try
            {
                var data = HttpClientHelper.GetStringAsync(oidcUrl, HttpClientBuilderFactory.GetDefault(GlobalConfiguration.HttpClientTimeout, GlobalConfiguration.HttpClientRetryCount)).ConfigureAwait(false).GetAwaiter().GetResult();
                var oidc = OpenIdConfiguration.FromString(data);

                // Strip the well-known suffix to get the discovery-URL base: https://host[:port]/
                var fullUrl = oidcUrl.AbsoluteUri;
                var suffixIdx = fullUrl.IndexOf("/.well-known/openid-configuration", StringComparison.OrdinalIgnoreCase);
                if (suffixIdx < 0)
                    throw new ArgumentException($"Expected an OIDC discovery URL ending with /.well-known/openid-configuration, got: {oidcUrl}");
                var baseUri = new Uri(fullUrl.Substring(0, suffixIdx).TrimEnd('/') + "/");

                // Prefer the issuer-provided CyverexGraph endpoint; otherwise fall back to the discovery-URL base.
                var hasGraphOverride = !string.IsNullOrEmpty(oidc.CyverexGraphEndpoint);
                var graphEndpoint = hasGraphOverride
                    ? new Uri(oidc.CyverexGraphEndpoint)
                    : baseUri;

                return GraphEnvironment.GetEnvironment(
                    baseUri,
                    new Uri(oidc.AuthorizationEndpoint),
                    new Uri(oidc.TokenEndpoint),
                    graphEndpoint);
            }
            catch (Exception ex)
            {
                throw new Exception(GetErrorDetails(ex), ex);
            }
        }

        internal static string GetErrorDetails(Exception ex)
        {
            StringBuilder errorDetailsBuilder = new StringBuilder();
            do
            {
                if (errorDetailsBuilder.Length > 0)
                {
                    errorDetailsBuilder.Append(Environment.NewLine);
                }

                errorDetailsBuilder.Append(ex.Message);
                ex = ex.InnerException;
            }
            while (ex != null);
            return errorDetailsBuilder.ToString();
        }
    }
}
