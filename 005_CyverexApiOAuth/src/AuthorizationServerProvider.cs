/*
 * Implements the OWIN OAuth authorization server callbacks shared by both hosts. Authorize and
 * token requests flagged as Office 365 are rejected while O365AuthEnabled is off, and a token
 * request with grant_type windows is turned into a redirect to the OpenID authorization endpoint.
 * Clients and their redirect URIs are checked against ClientCache, and password grants are handed
 * to an identity provider chosen per request. Token responses gain client_info and id_token values
 * derived from the issued identity's claims.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Cyverex.Api.Core.Contracts.Clients;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.OAuth.Handlers;
using Cyverex.Api.OAuth.IdentityProviders;
using Cyverex.Api.OAuth.Office365;
using Cyverex.Api.OAuth.WindowsIntegrated;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;

namespace Cyverex.Api.OAuth
{
    internal sealed class AuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        /// <summary>
        /// The three dependencies are kept for the provider's lifetime; each startup class creates
        /// one instance and passes it the objects held in its host's static properties.
        /// </summary>
        public AuthorizationServerProvider(
            Core.Contracts.OAuthServerConfig oAuthConfig,
            ClientCache clientCache,
            OpenIdConfiguration openIdConfig)
        {
            OAuthConfig = oAuthConfig;
            ClientCache = clientCache;
            OpenIdConfig = openIdConfig;
        }

        private Core.Contracts.OAuthServerConfig OAuthConfig { get; set; }
        private ClientCache ClientCache { get; set; }
        private OpenIdConfiguration OpenIdConfig { get; set; }

        public override Task ValidateAuthorizeRequest(
            OAuthValidateAuthorizeRequestContext context)
        {
            // An Office 365 request while that mode is disabled gets invalid_request and returns
            // without the base call, so the default validation never runs for it.
            if (context.Request.IsO365Auth() && !OAuthConfig.O365AuthEnabled)
            {
                context.SetError("invalid_request", Strings.Office365AuthenticationTypeNotEnabledError);
                return Task.FromResult(0);
            }

            return base.ValidateAuthorizeRequest(context);
        }

        public override Task ValidateTokenRequest(
            OAuthValidateTokenRequestContext context)
        {
            // Same gate as for authorize requests, applied to token requests of any grant type.
            if (context.Request.IsO365Auth() && !OAuthConfig.O365AuthEnabled)
            {
                context.SetError("invalid_request", Strings.Office365AuthenticationTypeNotEnabledError);
                return Task.FromResult(0);
            }

            return base.ValidateTokenRequest(context);
        }

        public override async Task MatchEndpoint(OAuthMatchEndpointContext context)
        {
            if (context.IsAuthorizeEndpoint)
            {
                context.MatchesAuthorizeEndpoint();
            }
            else if (context.IsTokenEndpoint)
            {
                // The form is read synchronously so the grant type can be inspected before an
                // endpoint is chosen.
                var parameters = context.OwinContext.Request.ReadFormAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // A windows grant is not served here: the client is redirected to the
                // authorization endpoint, and MatchesNothing keeps the token endpoint from
                // handling the request.
                if (parameters["grant_type"] == "windows")
                {
                    context.Response.Redirect(BuildWinAuthRedirectUrl(parameters));
                    context.MatchesNothing();
                }
                else
                {
                    context.MatchesTokenEndpoint();
                }
            }
            else
            {
                context.MatchesNothing();
            }
        }

        public override async Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            try
            {
                // Credentials come from the Basic authorization header first, and from the form
                // body only if the header yields none.
                if (context.TryGetBasicCredentials(out var clientId, out var keyValue) || context.TryGetFormCredentials(out clientId, out keyValue))
                {
                    // The client is looked up by context.ClientId and accepted when it exists and
                    // either has a null Secret or the sent key equals its Secret; it is then
                    // validated under the cached Id.
                    var client = ClientCache.GetClient(context.ClientId);
                    if (client != null && (client.Secret == null || client.Secret == keyValue))
                    {
                        context.Validated(client.Id);
                        return;
                    }
                }

                // Missing credentials, an unknown client and a wrong key all reach this line, so
                // all three give the same invalid_client error.
                context.SetError("invalid_client", Strings.InvalidClientCredentialsError);
            }
            catch (Exception e)
            {
                // Exceptions here are logged and reported as unexpected_error instead of leaving
                // the pipeline.
                Log.TraceWarning("[{0}]: {1}", nameof(ValidateClientAuthentication), e);
                context.SetError("unexpected_error");
            }
        }

        public override Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context)
        {
            var client = ClientCache.GetClient(context.ClientId);
            if (client != null)
            {
                // Each registered URL is passed to Validated, which in Katana accepts a URL only
                // when no redirect_uri was sent or the URL equals it; an unknown client, or one
                // with no matching URL, stays unvalidated and the request is refused.
                foreach (var url in client.Urls)
                {
                    context.Validated(url);
                }
            }

            return Task.FromResult(0);
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            try
            {
                // The outer try covers creating and disposing the provider and maps those failures
                // to unexpected_error; the inner try covers only the identity lookup and maps its
                // failures to invalid_grant with the exception message.
                using (var provider = ResolveIdentityProvider(context))
                {
                    if (provider == null)
                    {
                        context.SetError("invalid_grant", Strings.IdentityNotFoundOrInvalidCredentials);
                        return;
                    }

                    try
                    {
                        var identity = await provider.AcquireIdentityAsync();
                        // A null identity gets the same invalid_grant error as a missing provider.
                        if (identity != null)
                        {
                            context.Validated(identity);
                        }
                        else
                        {
                            context.SetError("invalid_grant", Strings.IdentityNotFoundOrInvalidCredentials);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.TraceWarning("GrantResourceOwnerCredentials failed1: {0}", e);
                        context.SetError("invalid_grant", e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceError("GrantResourceOwnerCredentials: failed2: {0}", e);
                context.SetError("unexpected_error", e.Message);
            }
        }

        public override async Task GrantClientCredentials(OAuthGrantClientCredentialsContext context)
        {
            using (var provider = ResolveIdentityProvider(context))
            {
                try
                {
                    var identity = await provider.AcquireIdentityAsync();
                    if (identity != null)
                    {
                        context.Validated(identity);
                    }
                    else
                    {
                        context.SetError("invalid_grant", Strings.IdentityNotFoundOrInvalidCredentials);
                    }
                }

                catch (Exception e)
                {
                    Log.TraceWarning("GrantClientCredentials failed1: {0}", e);
                    context.SetError(
                        "invalid_grant",
                        e.Message);
                }
            }
        }

        public override async Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context)
        {
            // ObjectId and TenantId are read from the issued identity's claims and passed to
            // MsClientInfo to build client_info.
            var oid = context.Identity.Claims.GetClaimValue("ObjectId");
            var tid = context.Identity.Claims.GetClaimValue("TenantId");
            context.AdditionalResponseParameters.Add(
                "client_info", MsClientInfo.GetClientInfo(oid, tid));
            // The token endpoint writes AdditionalResponseParameters into its JSON response next
            // to the token; Add throws if a key is already present.
            context.AdditionalResponseParameters.Add(
                "id_token", "0000." + IdTokenUtils.CreateFromIdentity(context.Identity) + ".0000");

            await base.TokenEndpointResponse(context).ConfigureAwait(false);
        }

        #region Helper Methods.
        private static IIdentityProvider ResolveIdentityProvider(OAuthGrantClientCredentialsContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Chooses the password-grant backend: Office 365 requests go to
        /// O365PasswordGrantIdentityProvider, all others to PasswordGrantWindowsProvider with the
        /// request's client id, scope and user name; both get the password wrapped by MakeSecure.
        /// </summary>
        private IIdentityProvider ResolveIdentityProvider(OAuthGrantResourceOwnerCredentialsContext context)
        {
            if (context.Request.IsO365Auth())
            {
                // One client id, compared case-insensitively, is replaced by a fixed id; null
                // MsAuthScopes become an empty array, and a null or malformed endpoint setting
                // makes the Uri constructor throw, which GrantResourceOwnerCredentials reports as
                // unexpected_error.
                return new O365PasswordGrantIdentityProvider(
                    string.Equals(@"0000000F-0000-4000-0000-000000000001", context.ClientId, StringComparison.OrdinalIgnoreCase) ? "00000000-0000-0000-0000-000000000000" : context.ClientId,
                    OAuthConfig.MsAuthScopes ?? new string[] { },
                    new Uri(OAuthConfig.O365TokenEndpoint),
                    new Uri(OAuthConfig.O365UserInformationEndpoint),
                    context.UserName,
                    context.Password.MakeSecure(),
                    HttpClientBuilderFactory.GetDefault(OAuthConfig.O365BackChannelTimeout, 3));
            }
            else
            {
                return new PasswordGrantWindowsProvider(context.ClientId, context.Scope, context.UserName, context.Password.MakeSecure());
            }
        }

        /// <summary>
        /// Builds the redirect for a windows grant and replaces any query already on
        /// AuthorizationEndpoint. For client_id "my app" and scope "openid" the query becomes
        /// auth_provider=windows&amp;response_type=code&amp;client_id=my%20app&amp;scope=openid; a
        /// missing client_id or scope makes Uri.EscapeDataString throw ArgumentNullException.
        /// </summary>
        private string BuildWinAuthRedirectUrl(IReadableStringCollection parameters)
        {
            var uri = new UriBuilder(OpenIdConfig.AuthorizationEndpoint);
            uri.Query = "auth_provider=windows" +
                        "&response_type=code" +
                        "&client_id=" + Uri.EscapeDataString(parameters["client_id"]) +
                        "&scope=" + Uri.EscapeDataString(parameters["scope"]);
            return uri.Uri.ToString();
        }
        #endregion
    }
}
