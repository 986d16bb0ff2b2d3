/*
 * Drives OpenID Connect sign-in against Okta. It builds authorize and end-session URLs and redeems
 * an authorization code for access and ID tokens. Each entry point first fetches the discovery
 * document for the domain and optional authorization server in OktaSettings, then takes the
 * endpoint it needs. Nothing is cached, so every call makes fresh HTTP requests. Discovery and
 * token calls block on HttpClient with a one-minute timeout, and non-OK replies become
 * ApplicationException, preferring the reply's error_description.
 */
using System;
using System.Net;
using System.Net.Http;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;
using Newtonsoft.Json;
using static AAWebUI.Misc.Utils;

namespace AAWebUI.Misc {

    internal static class OktaUtils {
        /// <summary>
        /// Same shape as the Microsoft 365 login URL but asks for openid and profile. The return
        /// URL goes into state via EncodeUriToState, and silent selects prompt=none.
        /// </summary>
        internal static string Login(OktaSettings oktaSettings, string redirect, string appReturnUrl, string loginHint, bool silent) {
            var authUrl = DiscoverOktaAuthEndpoint(oktaSettings);
            var redirectUri = System.Web.HttpUtility.UrlEncode(redirect);
            var uriToState = EncodeUriToState(appReturnUrl);

            var redirectUrl = $"{authUrl}?client_id={oktaSettings.ClientId}&response_type=code&redirect_uri={redirectUri}&scope=openid+profile&response_mode=fragment&state={uriToState}";

            if (loginHint != null) {
                redirectUrl += $"&login_hint={System.Web.HttpUtility.UrlEncode(loginHint)}";
            }

            redirectUrl += silent ? "&prompt=none" : "&prompt=select_account";
            return redirectUrl;
        }

        /// <summary>
        /// Returns null when discovery gives no end-session endpoint or the identity has no ID
        /// token, since the logout URL carries that token as id_token_hint.
        /// </summary>
        internal static string Logout(OktaSettings oktaSettings, OktaIdentity oktaIdentity, string signedOutUrl) {
            var endSessionUrl = DiscoverOktaLogoutEndpoint(oktaSettings);

            if (string.IsNullOrWhiteSpace(endSessionUrl) || string.IsNullOrWhiteSpace(oktaIdentity.IdToken)) {
                return null;
            }

            // BuildOktaLogoutUrl fetches discovery again, so building a logout URL makes two
            // discovery requests.
            return BuildOktaLogoutUrl(oktaSettings, oktaIdentity.IdToken, signedOutUrl);
        }

        /// <summary>
        /// Returns (null, null) without posting when discovery has no token endpoint. Otherwise it
        /// posts the code together with the client secret and returns both tokens; each is null if
        /// an OK body does not parse.
        /// </summary>
        internal static (string AccessToken, string IdToken) ExchangeCodeToAuthToken(OktaSettings oktaSettings, string redirectUrl, string code) {
            var tokenEndpoint = DiscoverOktaTokenEndpoint(oktaSettings);

            if (string.IsNullOrWhiteSpace(tokenEndpoint)) {
                return (null, null);
            }

            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) })
            {
                var content = new FormUrlEncodedContent(new[] {
                    new System.Collections.Generic.KeyValuePair<string, string>("client_id", oktaSettings.ClientId),
                    new System.Collections.Generic.KeyValuePair<string, string>("scope", "openid profile"),
                    new System.Collections.Generic.KeyValuePair<string, string>("code", code),
                    new System.Collections.Generic.KeyValuePair<string, string>("redirect_uri", redirectUrl),
                    new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "authorization_code"),
                    new System.Collections.Generic.KeyValuePair<string, string>("client_secret", oktaSettings.ClientSecret)
                });
                using (var response = client.PostAsync(tokenEndpoint, content).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    var responseContent = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    var responseTokens = TryGetTokenResponse(responseContent);

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // The body was parsed first so the service's error_description can become
                        // the message; otherwise the status code name is used.
                        if (responseTokens?.ErrorDescription != null) throw new ApplicationException(responseTokens?.ErrorDescription);

                        throw new ApplicationException(response.StatusCode.ToString());
                    }

                    return (responseTokens?.AccessToken, responseTokens?.IdToken);
                }
            }
        }

        internal static string DiscoverOktaAuthEndpoint(OktaSettings oktaSettings) {
            var discovery = DiscoverOkta(oktaSettings);
            return discovery?.AuthorizationEndpoint;
        }

        internal static string DiscoverOktaTokenEndpoint(OktaSettings oktaSettings) {
            var discovery = DiscoverOkta(oktaSettings);
            return discovery?.TokenEndpoint;
        }

        internal static string DiscoverOktaLogoutEndpoint(OktaSettings oktaSettings) {
            var discovery = DiscoverOkta(oktaSettings);
            return discovery?.EndSessionEndpoint;
        }

        /// <summary>
        /// Throws on a non-OK reply. An OK reply with an empty or unparseable body yields null,
        /// which the Discover* wrappers pass on as a null endpoint.
        /// </summary>
        private static DiscoveryResponse DiscoverOkta(OktaSettings oktaSettings) {
            var discoveryUrl = BuildOktaDiscoveryUrl(oktaSettings);

            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) })
            {
                using (var response = client.GetAsync(discoveryUrl).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    var responseContent = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    var responseObject = TryGetDiscoveryResponse(responseContent);

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        if (responseObject?.ErrorDescription != null) throw new ApplicationException(responseObject?.ErrorDescription);

                        throw new ApplicationException(response.StatusCode.ToString());
                    }

                    return responseObject;
                }
            }
        }

        private static string BuildOktaDiscoveryUrl(OktaSettings oktaSettings) {
            var discoveryUrl = $"https://{GetOktaDomain(oktaSettings.Domain)}{(string.IsNullOrWhiteSpace(oktaSettings.AuthServer) ? string.Empty : $"/oauth2/{oktaSettings.AuthServer}")}/.well-known/openid-configuration";
            return discoveryUrl;
        }

        /// <summary>
        /// A name with no dot, after empty parts are dropped, gets ".okta.com" appended. Any name
        /// with two or more parts, such as a custom domain, is kept as given, and blank input is
        /// returned unchanged.
        /// </summary>
        private static string GetOktaDomain(string domain) {
            if (string.IsNullOrWhiteSpace(domain)) {
                return domain;
            }

            var split = domain.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

            return split.Length > 1
                ? domain
                : domain + ".okta.com";
        }

        private static string BuildOktaLogoutUrl(OktaSettings oktaSettings, string idToken, string signedOutUrl) {
            var endSessionUrl = DiscoverOktaLogoutEndpoint(oktaSettings);
            // The ID token and sign-out URL are URL-encoded, and a new GUID fills state on each
            // call.
            var logOutUrl = $"{endSessionUrl}?id_token_hint={System.Web.HttpUtility.UrlEncode(idToken)}&post_logout_redirect_uri={System.Web.HttpUtility.UrlEncode(signedOutUrl)}&state={Guid.NewGuid()}";
            return logOutUrl;
        }

        /// <summary>
        /// Parse errors are swallowed and null is returned, so DiscoverOkta can still report the
        /// HTTP status.
        /// </summary>
        private static DiscoveryResponse TryGetDiscoveryResponse(string content) {
            if (string.IsNullOrWhiteSpace(content)) {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<DiscoveryResponse>(content);
            }
            catch
            {
                // action below is intended
            }

            return null;
        }

        /// <summary>
        /// Maps fields of the OpenID Connect discovery document plus the error fields a failed
        /// reply may carry.
        /// </summary>
        private class DiscoveryResponse {
            [JsonProperty("issuer")]
            public string Issuer { get; set; }

            [JsonProperty("authorization_endpoint")]
            public string AuthorizationEndpoint { get; set; }

            [JsonProperty("token_endpoint")]
            public string TokenEndpoint { get; set; }

            [JsonProperty("userinfo_endpoint")]
            public string UserinfoEndpoint { get; set; }

            [JsonProperty("registration_endpoint")]
            public string RegistrationEndpoint { get; set; }

            [JsonProperty("jwks_uri")]
            public string JwksUri { get; set; }

            [JsonProperty("response_types_supported")]
            public string[] ResponseTypesSupported { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("error_description")]
            public string ErrorDescription { get; set; }

            [JsonProperty("end_session_endpoint")]
            public string EndSessionEndpoint { get; set; }
        }
    }
}
