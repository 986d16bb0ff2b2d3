/*
 * Builds a ClaimsIdentity for an Office 365 user. AcquireIdentityAsync gets tokens from
 * ApiTokenProvider using ConnectionParameters, and CreateIdentity seeds the identity with token
 * claims. BuildIdentityClaims then reads the access token back from those claims. It fetches the
 * user object from MeEndpoint and the user's groups, and adds them as "urn:ms365:" claims.
 * Subclasses pass in the endpoint and HTTP client builder, and set ConnectionParameters before
 * acquisition.
 */
using Cyverex.Api.OAuth.IdentityProviders;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.OAuth;
using Cyverex.Graph.Client.OAuth.Providers;
using Cyverex.Graph.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Cyverex.Api.OAuth.Office365
{
    /// <remarks xml:lang="en-us">This module's Office365 atributes are prefixed with "ms365".</remarks>
    internal abstract class O365IdentityProvider : IdentityProvider
    {
        protected O365IdentityProvider(string clientId, IEnumerable<string> scope, Uri meEndpoint,
            IHttpClientBuilder clientBuilder)
            : base(clientId, scope)
        {
            // Both are used on every BuildIdentityClaims call, so a null fails here rather than
            // mid-request.
            ExceptionHelper.CheckArgumentNotNull(meEndpoint, nameof(meEndpoint));
            ExceptionHelper.CheckArgumentNotNull(clientBuilder, nameof(clientBuilder));
            MeEndpoint = meEndpoint;
            ClientBuilder = clientBuilder;
        }

        protected ConnectionParameters ConnectionParameters { set; get; }

        protected Uri MeEndpoint { private set; get; }

        protected IHttpClientBuilder ClientBuilder { private set; get; }

        public override async Task<ClaimsIdentity> AcquireIdentityAsync()
        {
            var result = await new ApiTokenProvider(ConnectionParameters).AcquireTokenResultAsync().ConfigureAwait(false);
            // CreateIdentity must run first, because BuildIdentityClaims takes the access token
            // from the identity's claims, not from an argument.
            var identity = CreateIdentity(result.AccessToken, result.RefreshToken, result.IdToken);
            BuildIdentityClaims(identity);
            return identity;
        }

        protected override void BuildIdentityClaims(ClaimsIdentity identity)
        {
            base.BuildIdentityClaims(identity);
            string token = ClaimsExtensions.GetClaimValue(identity.Claims, "urn:ms365:access_token");
            // Blocks on the request so the override keeps the synchronous base signature.
            var userJson = HttpClientHelper.GetStringAsync(MeEndpoint, token, ClientBuilder).ConfigureAwait(false).GetAwaiter().GetResult();
            var user = JObject.Parse(userJson);
            BuildUserIdenitityClaims(user, identity);
            // The $select=id query limits each returned group entry to its id.
            var uri = MeEndpoint
                .AppendPath("memberOf/microsoft.graph.group")
                .AppendQuery("$select", "id");
            var memberOfJson = HttpClientHelper.GetStringAsync(uri, token, ClientBuilder).ConfigureAwait(false).GetAwaiter().GetResult();
            var memberOf = JObject.Parse(memberOfJson);
            if (null != memberOf)
            {
                BuildMemberOfClaims(memberOf.Value<JArray>("value"), identity);
            }
        }

        /// <summary>
        /// Adds one claim per top-level property of the user object; e.g. "mail" becomes type
        /// "urn:ms365:mail". Nested values become their JSON text. An identical type and value pair
        /// already present is skipped.
        /// </summary>
        private static void BuildUserIdenitityClaims(JObject user, ClaimsIdentity identity)
        {
            foreach (var item in user)
            {
                var type = "urn:ms365:" + item.Key;
                var value = item.Value.ToString();
                if (!identity.HasClaim(type, value))
                {
                    identity.AddClaim(new Claim(type, value, ClaimValueTypes.String, "MS365"));
                }
            }
        }

        /// <summary>
        /// Entries with a missing, empty or whitespace id are skipped; repeated ids are not
        /// filtered.
        /// </summary>
        private static void BuildMemberOfClaims(JArray memberOf, ClaimsIdentity identity)
        {
            foreach (var group in memberOf)
            {
                var groupId = group.Value<string>("id");
                if (!string.IsNullOrWhiteSpace(groupId))
                {
                    identity.AddClaim(new Claim("urn:ms365:memberOf", groupId, ClaimValueTypes.String, "MS365"));
                }
            }
        }

        private ClaimsIdentity CreateIdentity(
            string accessToken,
            string refreshToken,
            string idToken
        )
        {
            // Name lookups use userPrincipalName, which exists only after the user object's claims
            // are added. The refresh token becomes an empty string when null because Claim rejects
            // a null value.
            var identity = new ClaimsIdentity(
                new Claim[]
                {
                    new Claim("urn:claimType-cyverex-com:PolicyManager:api:oauth:identityType", "o365", ClaimValueTypes.String, "Daltator"),
                    new Claim("urn:ms365:access_token", accessToken, ClaimValueTypes.String, "MS365"),
                    new Claim("urn:ms365:refresh_token", refreshToken ?? string.Empty, ClaimValueTypes.String, "MS365")
                }, "Microsoft",
                "urn:ms365:userPrincipalName",
                ClaimTypes.Role
            );
            GetIdToken(idToken);
            return identity;
        }

        /// <summary>
        /// Any parse exception is swallowed and null is returned.
        /// </summary>
        private static IdToken GetIdToken(string str)
        {
            try
            {
                return IdToken.Parse(str);
            }
            catch
            {
                return null;
            }
        }
    }
}
