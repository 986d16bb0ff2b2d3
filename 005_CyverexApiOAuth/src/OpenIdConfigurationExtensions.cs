/*
 * Fills an OpenIdConfiguration discovery object from the OAuth and Graph server settings. It must
 * run before the servers start: both server classes listen on its AuthorityEndpoint, and the
 * windows-grant redirect uses its AuthorizationEndpoint.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Common;
using Newtonsoft.Json;

namespace Cyverex.Api.OAuth
{
    public static class OpenIdConfigurationExtensions
    {
        public static void Initialize(this OpenIdConfiguration configuration, OAuthServerConfig oAuthConfig, GraphServerConfig graphConfig)
        {
            configuration.AuthorityEndpoint = oAuthConfig.Authority;
            configuration.CyverexGraphEndpoint = graphConfig.Endpoint;
            configuration.AuthorizationEndpoint = oAuthConfig.AuthorizeEndpoint;
            configuration.TokenEndpoint = oAuthConfig.TokenEndpoint;
            // The advertised capabilities are fixed: client_secret_post as the only client
            // authentication, query as the response mode and code as the response type, with the
            // openid, profile, email and offline_access scopes.
            configuration.TokenAuthMethodsSupported = new string[] { "client_secret_post" };
            configuration.KeysUri = "";
            configuration.ResponseModeSupported = new string[] { "query" };
            configuration.SubjectTypesSupported = new string[] { };
            configuration.IdTokenSigningAlgValuesSupported = new string[] { };
            configuration.HttpLogoutSupported = true;
            configuration.FrontchannelLogoutSupported = false;
            configuration.EndSessionEndpoint = oAuthConfig.LogoutEndpoint;
            configuration.RresponseTypesSupported = new[] { "code" };
            configuration.ScopesSupported = new[] { "openid", "profile", "email", "offline_access" };
            configuration.Issuer = oAuthConfig.Issuer;
            configuration.ClaimsSupported = new string[] { };
            configuration.RequestUriParameterSupported = false;
            configuration.UserinfoEndpoint = null;
        }
    }
}
