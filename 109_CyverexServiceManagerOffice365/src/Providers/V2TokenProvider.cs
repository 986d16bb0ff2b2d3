/*
 * Runs the OAuth 2.0 device-code flow against the v2.0 endpoints. BeginDeviceCodeAsync is called
 * first and posts scope and client id to get a DeviceCode. The code from that result is then
 * passed to DeviceCodeTokenAsync, which posts it to the token endpoint and reads back an
 * AuthToken. Both calls fall back to the "organizations" tenant when none is given. Both rethrow
 * HTTP failures as the exception built by TranslateMsalAsync.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Extensions;
using EnsureThat;
using Flurl.Http;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Providers
{
    internal sealed class V2TokenProvider : IV2TokenProvider
    {
        /// <summary>
        /// The {0} placeholder takes the tenant segment, filled by string.Format.
        /// </summary>
        private const string tokenEndpoint = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";

        private const string deviceCodeEndpoint = "https://login.microsoftonline.com/{0}/oauth2/v2.0/devicecode";

        private readonly ILog logger;

        public V2TokenProvider(ILog logger)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));
            this.logger = logger;
        }

        /// <summary>
        /// Tenant is not checked because null or empty is allowed and becomes "organizations". The
        /// other four arguments throw when null.
        /// </summary>
        public Task<AuthToken> DeviceCodeTokenAsync(string username, string deviceCode, string tenant, string clientId, string scope)
        {
            EnsureArg.IsNotNull(deviceCode, nameof(deviceCode));
            EnsureArg.IsNotNull(clientId, nameof(clientId));
            EnsureArg.IsNotNull(scope, nameof(scope));
            EnsureArg.IsNotNull(username, nameof(username));
            return AcquireDeviceCodeTokenAsync(tenant, username, deviceCode, scope, clientId);
        }

        public async Task<DeviceCode> BeginDeviceCodeAsync(string username, string tenantName, string clientId, string scope)
        {
            // Null or empty tenant becomes "organizations", so a null tenant yields a path like
            // {0} → organizations.
            var tenant = string.IsNullOrEmpty(tenantName) ? "organizations" : tenantName;
            logger.InfoFormat($"Authenticating {username} using devicecode. Tenant: {tenant} Client: {clientId} Scope: {scope}");
            try
            {
                return await string.Format(deviceCodeEndpoint, tenant)
                    .PostUrlEncodedAsync(new
                    {
                        scope,
                        client_id = clientId
                    })
                    .ReceiveJson<DeviceCode>();
            }
            catch (FlurlHttpException exc)
            {
                // Passes the caller's tenantName, not the defaulted value, so a null tenant stays
                // null in the translated error.
                throw await exc.TranslateMsalAsync(tenantName, username);
            }
        }

        private async Task<AuthToken> AcquireDeviceCodeTokenAsync(string tenantId, string username, string deviceCode, string scope, string clientId)
        {
            var tenant = string.IsNullOrEmpty(tenantId) ? "organizations" : tenantId;
            logger.Info($"Authenticating {username} using devicecode. Tenant: {tenant} Client: {clientId} Scope: {scope}");
            try
            {
                return await string.Format(tokenEndpoint, tenant)
                    .PostUrlEncodedAsync(new
                    {
                        device_code = deviceCode,
                        grant_type = "urn:ietf:params:oauth:grant-type:device_code",
                        scope,
                        client_id = clientId
                    })
                    .ReceiveJson<AuthToken>();
            }
            catch (FlurlHttpException exc)
            {
                // The original tenantId goes to the error translation, not the "organizations"
                // fallback.
                throw await exc.TranslateMsalAsync(tenantId, username);
            }
        }
    }
}
