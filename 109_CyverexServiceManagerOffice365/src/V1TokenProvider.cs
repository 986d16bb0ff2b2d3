/*
 * Gets OAuth2 tokens from the Azure AD v1 token endpoint using three grants: password,
 * authorization code and refresh token. Each public method checks its required arguments with
 * EnsureThat and delegates to a private helper. The helper picks "common" when no tenant is given,
 * logs the attempt, posts a form-encoded body and reads the JSON reply as an AuthToken. A Flurl
 * HTTP failure is turned into another exception by TranslateMsalAsync and thrown. The only state
 * is the logger.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Extensions;
using EnsureThat;
using Flurl.Http;
using log4net;

namespace Cyverex.ServiceManager.Office365
{
    sealed internal class V1TokenProvider : IV1TokenProvider
    {
        private const string tokenEndpoint = "https://login.microsoftonline.com/{0}/oauth2/token";

        private readonly ILog logger;

        public V1TokenProvider(ILog logger)
        {
            this.logger = logger;
        }

        public Task<AuthToken> PasswordAsync(string username, string password, string tenant, string clientId, string resource)
        {
            // Tenant is not checked here, because the helper replaces a null or empty tenant with
            // "common".
            EnsureArg.IsNotNull(username, nameof(username));
            EnsureArg.IsNotNull(password, nameof(password));
            EnsureArg.IsNotNull(clientId, nameof(clientId));
            EnsureArg.IsNotNull(resource, nameof(resource));

            return this.AcquirePasswordTokenAsync(tenant, username, password, resource, clientId);
        }

        public Task<AuthToken> AuthorizationCodeAsync(string username, string authorizationCode, string tenant, string redirectUri, string clientId, string resource)
        {
            // Only the code, client and resource are required; username feeds only the log line
            // and error translation.
            EnsureArg.IsNotNull(authorizationCode, nameof(authorizationCode));
            EnsureArg.IsNotNull(clientId, nameof(clientId));
            EnsureArg.IsNotNull(resource, nameof(resource));

            return this.AcquireAuthorizationCodeTokenAsync(tenant, username, authorizationCode, redirectUri, resource, clientId);
        }

        public Task<AuthToken> RefreshTokenAsync(string username, string refreshToken, string tenant, string clientId, string resource)
        {
            EnsureArg.IsNotNull(refreshToken, nameof(refreshToken));
            EnsureArg.IsNotNull(clientId, nameof(clientId));
            EnsureArg.IsNotNull(resource, nameof(resource));

            return this.AcquireRefreshTokenAsync(tenant, username, refreshToken, resource, clientId);
        }

        private async Task<AuthToken> AcquirePasswordTokenAsync(string tenantId, string username, string password, string resource, string clientId)
        {
            // The substituted value is used for the URL and the log only, while the raw tenantId
            // goes to error translation.
            var tenant = string.IsNullOrEmpty(tenantId) ? "common" : tenantId;

            this.logger.Info($"Authenticating {username} using password. Tenant: {tenant} Client: {clientId} Resource: {resource}");

            try
            {
                // The anonymous object's property names become the form field names, so this posts
                // grant_type=password with username, password, resource and client_id.
                return await string.Format(tokenEndpoint, tenant)
                    .PostUrlEncodedAsync(new
                    {
                        username,
                        password,
                        grant_type = "password",
                        resource,
                        client_id = clientId
                    })
                    .ReceiveJson<AuthToken>();
            }
            catch (FlurlHttpException ex)
            {
                // Only HTTP failures from Flurl reach this catch; the translated exception
                // replaces the original, and any other exception passes through unchanged.
                throw await ex.TranslateMsalAsync(tenantId, username);
            }
        }

        private async Task<AuthToken> AcquireAuthorizationCodeTokenAsync(string tenantId, string username, string authorizationCode, string redirectUri, string resource, string clientId)
        {
            var tenant = string.IsNullOrEmpty(tenantId) ? "common" : tenantId;

            this.logger.Info($"Authenticating {username} using authorization code. Tenant: {tenant} Client: {clientId} Resource: {resource}");

            try
            {
                // The form carries the authorization code in the code field and the redirect URI
                // in redirect_uri, alongside resource and client_id.
                return await string.Format(tokenEndpoint, tenant)
                   .PostUrlEncodedAsync(new
                   {
                       code = authorizationCode,
                       grant_type = "authorization_code",
                       resource,
                       client_id = clientId,
                       redirect_uri = redirectUri
                   })
                   .ReceiveJson<AuthToken>();
            }
            catch (FlurlHttpException ex)
            {
                // Error translation gets the caller's tenantId and username, not the "common"
                // fallback.
                throw await ex.TranslateMsalAsync(tenantId, username);
            }
        }

        private async Task<AuthToken> AcquireRefreshTokenAsync(string tenantId, string username, string refreshToken, string resource, string clientId)
        {
            var tenant = string.IsNullOrEmpty(tenantId) ? "common" : tenantId;

            this.logger.Info($"Authenticating {username} using refresh token. Tenant: {tenant} Client: {clientId} Resource: {resource}");

            try
            {
                // The stored refresh token is sent in the refresh_token field with
                // grant_type=refresh_token, so no password or code is needed.
                return await string.Format(tokenEndpoint, tenant)
                   .PostUrlEncodedAsync(new
                   {
                       refresh_token = refreshToken,
                       grant_type = "refresh_token",
                       resource,
                       client_id = clientId
                   })
                   .ReceiveJson<AuthToken>();
            }
            catch (FlurlHttpException ex)
            {
                // As with the other grants, an HTTP failure is translated and thrown instead of
                // returning a token.
                throw await ex.TranslateMsalAsync(tenantId, username);
            }
        }
    }
}
