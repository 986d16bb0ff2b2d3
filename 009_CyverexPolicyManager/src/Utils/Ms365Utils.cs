using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Cyverex.PolicyManager.Utils
{
    /// <summary>
    /// Microsoft 365 tenant look-ups the service makes when it checks who may configure Microsoft 365 and whose
    /// access token it is given: the tenant a user name belongs to, the tenant id behind a tenant name, and the
    /// tenant id a token was issued for.
    /// </summary>
    internal static class Ms365Utils
    {
        // the authority Ms365IdentityResolver reads its signing keys from
        const string Authority = "https://login.microsoftonline.com/";

        /// <summary>
        /// The tenant domain of a user principal name (the part after '@'); null when there is none.
        /// </summary>
        internal static string DiscoverTenantDomainByUser(string userPrincipalName)
        {
            if (string.IsNullOrWhiteSpace(userPrincipalName))
                return null;
            var at = userPrincipalName.LastIndexOf('@');
            return at < 0 || at == userPrincipalName.Length - 1 ? null : userPrincipalName.Substring(at + 1).Trim();
        }

        /// <summary>
        /// The tenant id (a GUID) for a tenant id or domain name. A GUID is returned as it is; a domain is resolved
        /// through the authority's (login.microsoftonline.com) OpenID configuration, whose issuer names the tenant id. Throws when the name is
        /// blank or the authority does not resolve it, so two failed look-ups never compare equal.
        /// </summary>
        internal static string ResolveTenantIdByName(string tenantName)
        {
            if (string.IsNullOrWhiteSpace(tenantName))
                throw new ArgumentException("No tenant name to resolve.", nameof(tenantName));
            if (Guid.TryParse(tenantName, out var id))
                return id.ToString();
            var name = Uri.EscapeDataString(tenantName.Trim());

            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) })
            {
                var response = client.GetStringAsync(Authority + name + "/v2.0/.well-known/openid-configuration")
                    .ConfigureAwait(false).GetAwaiter().GetResult();
                // the issuer reads https://<authority host>/<tenant id>/v2.0
                var issuer = (string)JObject.Parse(response)["issuer"];
                foreach (var segment in new Uri(issuer).Segments)
                {
                    if (Guid.TryParse(segment.Trim('/'), out id))
                        return id.ToString();
                }
                throw new InvalidOperationException($"The tenant '{tenantName}' was not resolved: issuer '{issuer}'.");
            }
        }

        /// <summary>
        /// The tenant id claim ("tid") of a JWT access token, read from its payload without validating it (the
        /// caller compares it with the tenant it expects); null when the token carries none.
        /// </summary>
        internal static string RetrieveTenantIdFromToken(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new ArgumentException("No access token.", nameof(accessToken));
            var parts = accessToken.Trim().Split('.');
            if (parts.Length < 2)
                throw new ArgumentException("The access token is not a JWT.", nameof(accessToken));
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return (string)claims["tid"];
        }
    }
}
