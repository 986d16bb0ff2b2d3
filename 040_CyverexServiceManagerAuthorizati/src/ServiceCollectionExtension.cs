/*
 * Registers the authorization module's options, services, policies and authentication schemes in
 * one extension method, and defines two named-options configurators that fill in JWT bearer and
 * AAD OpenID Connect settings when those options are resolved. Configuration sections are bound to
 * options first. The scheme registrations themselves carry empty delegates, and their real values
 * come from the configurators registered as IConfigureOptions, each of which acts only on its own
 * scheme name. ProxyUriService and AuthConfigService are each registered once as concrete
 * singletons and then exposed through forwarding factories, so each of their interfaces resolves
 * to that same instance.
 */
namespace Cyverex.ServiceManager.Authorization
{
    using Cyverex.ServiceManager.ActiveDirectory.Contracts;
    using Cyverex.ServiceManager.Authentication.Contracts.Models;
    using Cyverex.ServiceManager.Authorization.Contracts;
    using Cyverex.ServiceManager.Authorization.Contracts.Models;
    using Cyverex.ServiceManager.Authorization.Identity;
    using Cyverex.ServiceManager.Authorization.Policies;
    using Cyverex.ServiceManager.Cache.Contracts;
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Configuration.Contracts;
    using Cyverex.ServiceManager.Office365.Contracts;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Query;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Service.Contracts;
    using Cyverex.ServiceManager.Statistics.Contracts;
    using Cyverex.ServiceManager.Storage.Contracts;
    using Cyverex.ServiceManager.Storage.Contracts.Schema;
    using log4net;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Options;
    using System;
    using System.Linq;

    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddAuthorizationServices(this IServiceCollection services, IConfiguration configuration)
        {
            // The bound results here are discarded; of the sections read directly, only the AAD
            // settings are kept, because the scheme name is needed before any options object
            // exists.
            _ = configuration.GetSection("AuthenticationSettings").Get<AuthenticationSettings>();
            var authoritySettings = configuration.GetSection("Authority");
            _ = authoritySettings.Get<AuthoritySettings>();
            var aadAuthSettingsSection = configuration.GetSection("AadAuthenticationSettings");
            // Get returns null for a missing section, so a default instance is used instead and
            // the reads of SchemeName and DisplayName below do not throw.
            var aadAuthSettings = aadAuthSettingsSection.Get<AadAuthenticationSettings>() ?? new AadAuthenticationSettings();
            var proxyUriSection = configuration.GetSection("ProxySettings");

            // The forwarding factories resolve the concrete ProxyUriService singleton, so the
            // initialization task and IProxyUriService share one instance and the external URL it
            // stores.
            _ = services.Configure<AuthoritySettings>(authoritySettings)
                .Configure<ProxySettings>(proxyUriSection)
                .Configure<AadAuthenticationSettings>(aadAuthSettingsSection)
                .AddSingleton<ProxyUriService>()
                .AddSingleton<IInitializationTask>(sp => sp.GetService<ProxyUriService>())
                .AddSingleton<IProxyUriService>(sp => sp.GetService<ProxyUriService>())
                .AddSingleton<IUriService, UriService>();

            _ = services.AddAuthentication(options =>
            {
                // Both the default scheme and the challenge scheme point at the AAD OpenID Connect
                // scheme.
                options.DefaultScheme = aadAuthSettings?.SchemeName;
                options.DefaultChallengeScheme = aadAuthSettings?.SchemeName;
            })
            .AddJwtBearer("Bearer", options =>
            {
            })
            .AddOpenIdConnect(aadAuthSettings.SchemeName, aadAuthSettings.DisplayName, _ =>
            {
            });

            // These registrations are how the empty delegates above get their values: the options
            // framework calls the named Configure overload with each scheme's name.
            _ = services.AddTransient<IConfigureOptions<Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions>, JwtBearerOptionsConfiguration>();
            _ = services.AddTransient<IConfigureOptions<Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions>, AadOpenIdConnectConfiguration>();

            _ = services.AddIdentityServices(configuration)
            .AddAuthorization();

            // AuthConfigService follows the same single-instance, several-interfaces pattern.
            // IInitializationTask ends up with three registrations here (ProxyUriService,
            // AuthInitializationTask and AuthConfigService), so resolving the collection returns
            // all of them.
            _ = services.AddSingleton<IUserProvisionService, UserProvisionService>()
                .AddTransient<ILinkDefintionBuilder, LinkDefintionBuilder>()
                .AddTransient<ISchemaBuilder, AuthoritySchemaBuilder>()
                .AddSingleton<IAuthorizationService, AuthorizationService>()
                .AddTransient<ITableSchemaBuilder, TableSchemaBuilder>()
                .AddTransient<IInitializationTask, AuthInitializationTask>()
                .AddTransient<IStorageInitializer, AuthorityStorageInitializer>()
                .AddSingleton<AuthConfigService>()
                .AddSingleton<IAuthConfigService>(sp => sp.GetService<AuthConfigService>())
                .AddSingleton<IInitializationTask>(sp => sp.GetService<AuthConfigService>())
                .AddSingleton<IPathTransformer, AccountPathTransformer>()
                .AddPolicy<AdminRolePolicy>()
                .AddPolicy<AuthConfigPolicy>()
                .AddPolicy<AccountPolicy>()
                .AddTransient<IAuthorizationRule, GlobalAdminAuthorizationRule>()
                .AddTransient<IAuthorizationRule, ReadOnlyAuthorizationRule>()
                .RegisterSingletonProvider<Providers.AuthorityRootProvider>()
                .AddPolicy<ReadOnlyAdminAnnotationsPolicy>();

            // The same collection is returned so that further calls can be chained.
            return services;
        }

        /// <summary>
        /// Fills JWT bearer options only for the scheme named "Bearer", matching the AddJwtBearer
        /// registration above; options for any other name are left untouched.
        /// </summary>
        public class JwtBearerOptionsConfiguration : IConfigureNamedOptions<Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions>
        {
            private readonly ILog logger;
            private readonly IUriService uriService;
            private readonly IProxyUriService proxyUriService;
            private readonly IUserProvisionService userProvisionService;
            private readonly IOptions<AuthenticationSettings> authSettings;
            private readonly IOptions<AuthoritySettings> authoritySettings;

            public JwtBearerOptionsConfiguration(ILog logger, IProxyUriService proxyUriService, IUserProvisionService userProvisionService,
                IOptions<AuthenticationSettings> authSettings, IOptions<AuthoritySettings> authoritySettings, IUriService uriService)
            {
                this.userProvisionService = userProvisionService;
                this.uriService = uriService;
                this.proxyUriService = proxyUriService;
                this.authSettings = authSettings;
                this.authoritySettings = authoritySettings;
                this.logger = logger;
            }

            /// <summary>
            /// The unnamed overload does nothing, so only named configuration applies.
            /// </summary>
            public void Configure(Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions options)
            {
            }

            public void Configure(string name, Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions options)
            {
                if (name == "Bearer")
                {
                    // The authority is taken from the URI service when the options are built, and
                    // becomes null if no service was injected.
                    options.Authority = this.uriService?.Authority;
                    options.RequireHttpsMetadata = false;
                    options.Audience = "adminapi";

                    options.TokenValidationParameters.ValidateAudience = false;
                    options.TokenValidationParameters.ValidateIssuer = false;
                    options.TokenValidationParameters.ValidateLifetime = true;
                    options.TokenValidationParameters.ValidateIssuerSigningKey = false;
                    // Lifetime is still validated, but a token is accepted for up to 15 seconds
                    // past its expiry.
                    options.TokenValidationParameters.ClockSkew = TimeSpan.FromSeconds(15);

                    options.Events = new BearerAuthEvents(this.logger, this.authSettings?.Value, this.userProvisionService);

                    // The backchannel handler receives the proxy service and the configured
                    // internal URL, the same URL whose path ProxyUriService copies onto the
                    // external URL.
                    options.BackchannelHttpHandler = new AppProxyJwtHttpClientHandler(this.proxyUriService, this.authoritySettings?.Value.InternalUrl);
                }
            }
        }

        /// <summary>
        /// Fills OpenID Connect options only for the scheme named by the AAD settings' SchemeName,
        /// the same value passed to AddOpenIdConnect above.
        /// </summary>
        public class AadOpenIdConnectConfiguration : IConfigureNamedOptions<Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions>
        {
            private readonly ILog logger;
            private readonly AuthenticationSettings authSettings;
            private readonly AadAuthenticationSettings aadAuthSettings;

            public AadOpenIdConnectConfiguration(ILog logger, IOptions<AuthenticationSettings> authSettings,
                IOptions<AadAuthenticationSettings> aadOptions)
            {
                // Null options fall back to default instances, so Configure can read their
                // properties without null checks.
                aadAuthSettings = aadOptions?.Value ?? new AadAuthenticationSettings();
                this.authSettings = authSettings?.Value ?? new AuthenticationSettings();
                this.logger = logger;
            }

            public void Configure(Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions options)
            {
            }

            public void Configure(string name, Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions options)
            {
                if (name == this.aadAuthSettings.SchemeName)
                {
                    // These literals are IdentityServer's default names for its external cookie
                    // scheme and its main cookie scheme.
                    options.SignInScheme = "idsrv.external";
                    options.SignOutScheme = "idsrv";

                    options.Authority = aadAuthSettings.Authority;
                    options.ClientId = aadAuthSettings.ClientId;
                    options.ResponseMode = aadAuthSettings.ResponseMode;
                    options.ResponseType = aadAuthSettings.ResponseType;
                    options.RemoteSignOutPath = aadAuthSettings.LogoutPath;
                    // A new parameters object replaces any defaults set earlier, with only
                    // ValidateIssuer switched off.
                    options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters { ValidateIssuer = false };
                    options.SaveTokens = true;
                    // In OpenID Connect, prompt=select_account asks the provider to show its
                    // account chooser at every sign-in.
                    options.Prompt = "select_account";

                    if (aadAuthSettings.AdditionalScope != null)
                    {
                        foreach (string scope in aadAuthSettings.AdditionalScope)
                        {
                            // Matching ignores case, so each scope is added at most once; with
                            // options holding "openid" and "profile", a configured list of
                            // "OpenID", "email", "EMAIL" adds only "email".
                            if (!options.Scope.Any(o => StringComparer.OrdinalIgnoreCase.Equals(o, scope)))
                            {
                                options.Scope.Add(scope);
                            }
                        }
                    }

                    // Events are created with the settings resolved in the constructor, so they
                    // receive default instances rather than null.
                    options.Events = new AadAuthEvents(authSettings, logger);
                }
            }
        }
    }
}
