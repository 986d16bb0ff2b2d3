/*
 * Hands out Graph access tokens for a tenant or a credential, and uses TokenCache so that a token
 * is acquired only on a miss or expiry. The tenant overload resolves the tenant's credential, and
 * the credential overload builds a deferred acquire function for the cache to call. That function
 * reads the credential and picks a refresh-token flow or a password flow. In the constructor the
 * service subscribes to the cache's TokenUpdated event. Newly issued refresh tokens are then
 * written back to the stored credential, so the next refresh uses the latest one.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Providers
{
    internal sealed class TokenService : ITokenService
    {
        private readonly ILog logger;
        private readonly IV1TokenProvider tokenProvider;
        private readonly ICredentialCache credentialCache;
        private readonly ITokenCache tokenCache;
        private readonly IRequestService requestService;
        private readonly ICredentialService credentialService;

        public TokenService(
            IV1TokenProvider tokenProvider,
            ICredentialCache credentialCache,
            ITokenCache tokenCache,
            IRequestService requestService,
            ICredentialService credentialService,
            ILog logger)
        {
            this.tokenProvider = tokenProvider;
            this.credentialCache = credentialCache;
            this.tokenCache = tokenCache;
            this.requestService = requestService;
            this.credentialService = credentialService;
            this.logger = logger;
            // The subscription ties this service's handler to the token cache for as long as the
            // cache lives.
            this.tokenCache.TokenUpdated += this.TokenCache_TokenUpdated;
        }

        public async Task<AuthToken> GetTokenAsync(string tenantId, string resourceId, string clientId, serviceType type)
        {
            var tenant = await this.credentialService.GetTenantCredentialAsync(tenantId, type);
            // A tenant without a credential ends here with NotFoundException, before the cache is
            // consulted.
            if (tenant == null || tenant.Credential == null)
            {
                this.logger.Error($"Credentials were not found for tenant {tenantId}:{tenantId}");
                throw new NotFoundException(Errors.Office_TenantCredentialNotFound, tenantId);
            }

            var name = tenant.TenantName;
            var credentialId = tenant.Credential.GetId();

            var token = await this.GetTokenAsync(credentialId, name, resourceId, clientId);
            return token;
        }

        public async Task<AuthToken> GetTokenAsync(string credentialId, string tenantName, string resourceId, string clientId)
        {
            // The function is only created here. It runs inside the cache, and only when no valid
            // token is cached for this clientId/resource pair.
            var acquireToken = this.GetAcquireTokenFunc(tenantName, credentialId, resourceId, clientId);
            var authToken = await this.tokenCache.GetTokenAsync(credentialId, resourceId, clientId, acquireToken);
            return authToken;
        }

        private Func<Task<AuthTokenInfo>> GetAcquireTokenFunc(string tenant, string credentialId, string resourceId, string clientId)
        {
            return async () =>
            {
                // Get credentials
                var credential = await this.credentialCache.GetCredentialAsync(credentialId);
                if (credential == null)
                {
                    // An unknown credential id has no token source, so acquisition fails.
                    throw new InvalidOperationException();
                }
                // The credential's name serves as the user identity for both flows.
                var userEmail = credential.name;
                if (credential.IsTokenCredential())
                {
                    // The stored refresh token is used. IsTokenCredential = true later makes the
                    // cache raise TokenUpdated so the new refresh token can be saved.
                    var refreshToken = credential.Get<string>("refreshToken");
                    return new AuthTokenInfo
                    {
                        Token = await this.tokenProvider.RefreshTokenAsync(userEmail, refreshToken, tenant, clientId, resourceId),
                        IsTokenCredential = true
                    };
                }
                if (credential.IsPasswordCredential())
                {
                    var password = credential.Get<string>("password");
                    return new AuthTokenInfo
                    {
                        Token = await this.tokenProvider.PasswordAsync(userEmail, password, tenant, clientId, resourceId),
                        IsTokenCredential = false
                    };
                }
                // Credentials that are neither token-based nor password-based cannot yield a
                // token.
                throw new NotSupportedException();
            };
        }

        /// <summary>
        /// The try/catch keeps failures inside this async void handler, which the raising cache
        /// cannot await or catch, and logs them as warnings.
        /// </summary>
        private async void TokenCache_TokenUpdated(object sender, TokenCacheEventArgs e)
        {
            try
            {
                // Without a new refresh token or a credential id there is nothing to persist.
                if (e == null || e.Token == null || e.Token.Refresh_token == null || e.CredentialId == null)
                {
                    return;
                }
                var update = new GraphObject();
                update.Set("refreshToken", e.Token.Refresh_token);
                update.Set("lastAcquiredDateTime", e.AcquiredAt);
                // Only refreshToken and lastAcquiredDateTime are written to the credential, and
                // the update runs with the Local execution flow.
                await this.requestService.UpdateAsync(GraphPath.Build(GraphPath.Credentials, e.CredentialId), update, true, flow: Provider.Contracts.Requests.ExecutionFlow.Local);
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to update credentials {e.CredentialId} : {ex.Message}");
            }
        }
    }
}
