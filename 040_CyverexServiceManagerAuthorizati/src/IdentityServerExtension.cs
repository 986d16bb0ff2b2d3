/*
 * Registers an IdentityServer4 token service in dependency injection, configured from the
 * "Authority" configuration section. AddIdentityServices reads AuthoritySettings once, sets server
 * options, then registers in-memory identity resources, API resources and clients built from those
 * settings, plus custom validators and a profile service. The scope helpers feed both the API
 * resource list and every client's allowed scopes, so clients can request each default scope.
 * Client redirect URIs are read from the service collection while this method runs.
 */
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Authorization.Extensions;
using Cyverex.ServiceManager.Authorization.Identity;
using IdentityServer4;
using IdentityServer4.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Authorization
{
    /// <summary>
    /// Miscellaneous extensions for dependency injection registration.
    /// </summary>
    public static class IdentityServerExtension
    {
        /// <summary>
        /// Adds identity services.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddIdentityServices(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            // The section must be present, because the next line and the client lifetimes read its
            // properties without a null check.
            var authority = configuration.GetSection("Authority").Get<AuthoritySettings>();

            // A process-wide static switch that controls whether IdentityModel log and exception
            // messages include personally identifiable details.
            IdentityModelEventSource.ShowPII = authority.ShowPII;

            services
                .AddIdentityServer(options =>
                {
                    // All four event categories are raised, so any registered event sink receives
                    // errors, failures, successes and information events.
                    options.Events.RaiseErrorEvents = true;
                    options.Events.RaiseInformationEvents = true;
                    options.Events.RaiseFailureEvents = true;
                    options.Events.RaiseSuccessEvents = true;

                    // The module uses "~/" to denote the root of our module.
                    options.Discovery.CustomEntries.Add("authority_endpoint", "~/");
                    // These entries appear in the discovery document; the graph entry's "/v0" path
                    // matches the "/v0/.default" scope built in GetDefaultScopes.
                    options.Discovery.CustomEntries.Add("graph_endpoint", "~/v0");

                    // Unauthenticated authorize requests are sent to this login page, with the
                    // address to come back to passed in the "returnUrl" query parameter.
                    options.UserInteraction.LoginUrl = "/account/login";
                    options.UserInteraction.LogoutUrl = "/account/logout";
                    options.UserInteraction.LoginReturnUrlParameter = "returnUrl";

                    // Only the authorize, discovery and token endpoints are served; end-session,
                    // userinfo, introspection, revocation, device and check-session requests get
                    // no endpoint.
                    options.Endpoints.EnableAuthorizeEndpoint = true;
                    options.Endpoints.EnableCheckSessionEndpoint = false;
                    options.Endpoints.EnableDeviceAuthorizationEndpoint = false;
                    options.Endpoints.EnableDiscoveryEndpoint = true;
                    options.Endpoints.EnableEndSessionEndpoint = false;
                    options.Endpoints.EnableIntrospectionEndpoint = false;
                    options.Endpoints.EnableJwtRequestUri = false;
                    options.Endpoints.EnableTokenEndpoint = true;
                    options.Endpoints.EnableTokenRevocationEndpoint = false;
                    options.Endpoints.EnableUserInfoEndpoint = false;
                })

                .AddInMemoryIdentityResources(GetIdentityResources())
                .AddInMemoryApiResources(GetApis(authority))
                .AddInMemoryClients(GetClients(authority, services))
                .AddDeveloperSigningCredential()
                .AddResourceOwnerValidator<PasswordValidator>()
                .AddProfileService<ProfileService>()
                .AddRedirectUriValidator<RedirectUriValidator>()
                .AddCustomTokenRequestValidator<TokenRequestValidator>();
            return services;
        }

        /// <summary>
        /// The standard openid resource is replaced by the extended one below, so role, name and
        /// externalId are added to identity tokens.
        /// </summary>
        private static IEnumerable<IdentityResource> GetIdentityResources()
        {
            return new IdentityResource[]
            {
                new ExtendedOpenIdIdentityResource(),
                new IdentityResources.Profile(),
                new IdentityResources.Email(),
                new IdentityResources.Phone(),
                new IdentityResources.Address()
            };
        }

        /// <summary>
        /// Each default scope name becomes one ApiResource, so clients may request it and access
        /// tokens for it carry the listed user claims.
        /// </summary>
        private static IEnumerable<ApiResource> GetApis(AuthoritySettings settings)
        {
            var apis = new List<string>(GetDefaultScopes(settings));

            // The Contains check keeps "adminapi" from being listed twice.
            if (!apis.Contains("adminapi"))
            {
                apis.Add("adminapi");
            }

            // Every resource gets the same nine user claim types, which the profile service may
            // then place in access tokens.
            return apis
                .Select(item => new ApiResource(item, new[]
                {
                    "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid",
                    "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid",
                    "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarygroupsid",
                    "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid",
                    "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn",
                    "http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                    "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name",
                    "role",
                    "externalId"
                }));
        }

        /// <summary>
        /// Client ids are the configured ones plus "csm.client" and "csm.client.web", each added
        /// only when absent, so a configured duplicate is not doubled.
        /// </summary>
        private static IEnumerable<Client> GetClients(AuthoritySettings settings, IServiceCollection services)
        {
            var providers = new List<string>(settings?.Clients ?? Array.Empty<string>());
            if (!providers.Contains("csm.client"))
            {
                providers.Add("csm.client");
            }

            if (!providers.Contains("csm.client.web"))
            {
                providers.Add("csm.client.web");
            }

            // Native clients get password, refresh_token and authorization_code grants; the web
            // client gets password and implicit instead.
            var grantTypes = GrantTypes.ResourceOwnerPassword.Concat(new[] { "refresh_token", "authorization_code" }).ToList();
            var webGrantTypes = GrantTypes.ResourceOwnerPassword.Concat(new[] { "implicit" }).ToList();

            // All clients share this one scope collection.
            var scopes = GetScopes(settings);

            var redirectUris = services.GetClientRedirectUris()?.ToArray() ?? Array.Empty<string>();
            // A lifetime of one hour gives 3600 seconds; the cast drops fractional seconds.
            // Identity and access tokens share that lifetime, while refresh tokens are reused,
            // slide on each use and end at RefreshTokenLifeTime. No client secret is required,
            // PKCE is, and only the web client may receive tokens through the browser.
            return providers
                .Select(
                    item => new Client
                    {
                        ClientId = item,
                        IdentityTokenLifetime = (int)settings.AccessTokenLifeTime.TotalSeconds,
                        AllowAccessTokensViaBrowser = item == "csm.client.web",
                        AllowedGrantTypes = item == "csm.client.web" ? webGrantTypes : grantTypes,
                        RefreshTokenUsage = TokenUsage.ReUse,
                        UpdateAccessTokenClaimsOnRefresh = true,
                        RefreshTokenExpiration = TokenExpiration.Sliding,
                        AccessTokenLifetime = (int)settings.AccessTokenLifeTime.TotalSeconds,
                        AbsoluteRefreshTokenLifetime = (int)settings.RefreshTokenLifeTime.TotalSeconds,
                        AllowOfflineAccess = true,
                        RequireClientSecret = false,
                        AllowedScopes = scopes,
                        RequirePkce = true,
                        RequireConsent = false,
                        RedirectUris = redirectUris,
                    });
        }

        /// <summary>
        /// With no DefaultScopes and Url "u", the result is openid, email, profile, offline_access,
        /// "u/v0/.default" and "adminapi". The collection does not remove duplicates, so a
        /// configured "openid" would appear twice.
        /// </summary>
        private static ICollection<string> GetScopes(AuthoritySettings settings)
        {
            var scopes = new System.Collections.ObjectModel.Collection<string>
            {
                "openid",
                "email",
                "profile",
                "offline_access"
            };

            var scope = GetDefaultScopes(settings);
            foreach (var item in scope)
            {
                scopes.Add(item);
            }

            return scopes;
        }

        /// <summary>
        /// Falls back to "{Url}/v0/.default" only when no default scopes are configured. The hash
        /// set drops repeated names, and "adminapi" is always included; with null settings, or no
        /// scopes and no Url, it is the only entry.
        /// </summary>
        private static ICollection<string> GetDefaultScopes(AuthoritySettings settings)
        {
            var scopes = settings?.DefaultScopes ?? Array.Empty<string>();

            if (!scopes.Any() && settings?.Url != null)
            {
                scopes = new[] { settings?.Url + "/v0/.default" };
            }

            var scopeSet = scopes.ToHashSet();
            scopeSet.Add("adminapi");

            return scopeSet;
        }

        /// <summary>
        /// An extended version of the open id resource.
        /// This resource includes support for role claims and external id.
        /// </summary>
        private class ExtendedOpenIdIdentityResource : IdentityResources.OpenId
        {
            /// <summary>
            /// Adds the role, name and externalId claim types to the base openid claims.
            /// </summary>
            public ExtendedOpenIdIdentityResource()
            {
                UserClaims.Add("http://schemas.microsoft.com/ws/2008/06/identity/claims/role");
                UserClaims.Add("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name");
                UserClaims.Add("externalId");
            }
        }
    }
}
