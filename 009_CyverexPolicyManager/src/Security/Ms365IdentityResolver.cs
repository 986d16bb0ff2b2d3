/*
 * Turns a Microsoft 365 access token into an admin principal. The token is parsed, checked to be a
 * JWT, rehashed and then validated against signing keys fetched from the Microsoft identity
 * platform's published OpenID configuration. During the product's first run the principal is built
 * from the token's claims alone. After that, the Microsoft 365 extension must be on with valid
 * settings, the token's tenant must match the managed tenant, and the identity is looked up
 * through Ms365IdentityProvider by the token's UPN.
 */
using System;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;

using Cyverex.Api.OAuth.Wrappers;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Utils;

namespace Cyverex.PolicyManager.Security
{
    internal sealed class Ms365IdentityResolver
    {
        /// <summary>
        /// Supplies the first-run state, the extension switch and the Microsoft 365 settings.
        /// </summary>
        private readonly DbManager dbManager;

        internal Ms365IdentityResolver(DbManager dbManager)
        {
            if (dbManager == null)
            {
                throw new ArgumentNullException(nameof(dbManager));
            }
            this.dbManager = dbManager;
        }

        /// <summary>
        /// Throws ArgumentException for a blank token and ArgumentOutOfRangeException for a token
        /// that is not a JWT. After first run it throws a plain Exception carrying
        /// Resource.Error_Ms365ExtensionDisabled when the extension is off or misconfigured, and
        /// SecurityException when the tenant does not match.
        /// </summary>
        internal Cyverex.PolicyManager.Common.Security.AdminPrincipal ResolveMs365IdentityByAccessToken(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentException(nameof(accessToken));
            }

            // The wrapper types are initialised from the application's base directory before any
            // handler is made. Each call also builds fresh validation parameters, which fetches
            // the signing keys again.
            WrapperHelpers.Initialize(AppDomain.CurrentDomain.BaseDirectory);
            JwtSecurityTokenHandlerWrapper handler = WrapperHelpers.CreateJwtSecurityTokenHandler(this.CreateTokenValidationParameters());
            // ReadToken only parses the token; the signature and lifetime are checked later by
            // ValidateToken.
            object accessTokenValue = handler.ReadToken(accessToken);

            if (!handler.IsInstanceOfJwtSecurityTokenType(accessTokenValue))
            {
                throw new ArgumentOutOfRangeException(nameof(accessToken));
            }

            bool firstRun = dbManager.IsFirstRun(FirstRunEnum.PolicyManager);
            Ms365ExtSettings ms365Settings = IdentityProviderUtils.GetMs365Settings(this.dbManager);

            if (!firstRun)
            {
                // during first-run, ms365ext is disabled until admin logs in via client.
                if (!this.IsMs365ExtEnabled() || !IdentityProviderUtils.IsMs365SettingsValid(ms365Settings))
                {
                    PolicyManagerWindowsService.GetLog().Trace($"ResolveMs365IdentityByAccessToken Skip lookup Ms365Identity," +
                        $" reason: Ms365 ext disabled.");
                    throw new Exception(Resource.Error_Ms365ExtensionDisabled);
                }
            }

            // ValidateToken checks the rehashed form, not the raw token string.
            string rehashedAccessToken = handler.RehashAccessToken(accessToken);
            ClaimsPrincipal claimsPrincipal = handler.ValidateToken(rehashedAccessToken);

            // First run skips both the tenant check and the directory lookup, and the Microsoft
            // 365 identity comes from the validated claims.
            if (firstRun)
            {
                return new Cyverex.PolicyManager.Common.Security.AdminPrincipal(Ms365IdentityProvider.GetMs365IdentityFromClaimsPrincipal(claimsPrincipal));
            }

            // The tenant id and UPN are taken from the validated claims by their full claim type
            // names.
            Claim tenantIdClaim = claimsPrincipal.FindFirst("http://schemas.microsoft.com/identity/claims/tenantid");
            Claim upnClaim = claimsPrincipal.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn");

            if (!IdentityProviderUtils.IsMs365SettingsValid(ms365Settings))
            {
                PolicyManagerWindowsService.GetLog().Trace($"ResolveMs365IdentityByAccessToken: Ms365Settings are invalid.");
                return null;
            }

            // TenantId in the settings may be a tenant name. It is resolved to an id and compared,
            // ignoring case, with the token's tenant id claim.
            if (!string.IsNullOrWhiteSpace(ms365Settings.TenantId))
            {
                string managedTenantId = Ms365Utils.ResolveTenantIdByName(ms365Settings.TenantId);
                if (!StringComparer.OrdinalIgnoreCase.Equals(managedTenantId, tenantIdClaim.Value))
                {
                    PolicyManagerWindowsService.GetLog().Trace($"ResolveMs365IdentityByAccessToken: " +
                        $"Managed tenant: '{ms365Settings.TenantId}' does not match identity tenant: '{tenantIdClaim.Value}'.");
                    throw new SecurityException();
                }
            }

            Ms365IdentityProvider identityProvider = new Ms365IdentityProvider(
                ms365Settings.Credential,
                ms365Settings.TenantId,
                ms365Settings.AzureEnvironment);
                       
            // The lookup matches the directory's userPrincipalName against the token's UPN claim
            // and blocks on the async call.
            return new Cyverex.PolicyManager.Common.Security.AdminPrincipal(
                identityProvider.ResolveIdentityAsync("userPrincipalName", upnClaim.Value).GetAwaiter().GetResult());
        }

        private bool IsMs365ExtEnabled()
        {
            return this.dbManager.GetExtDisabledStatus("Office365Ext");
        }

        /// <summary>
        /// The configuration is fetched synchronously with no cancellation, so a slow or failing
        /// endpoint delays or fails every token resolution. Expiry and a signature are required,
        /// lifetime and audience are validated, and the audience is a fixed value.
        /// </summary>
        private TokenValidationParametersWrapper CreateTokenValidationParameters()
        {
            const string B2CKeysUri = "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration";

            OpenIdConnectConfigurationWrapper openIdConfiguration = WrapperHelpers.CreateOpenIdConnectConfigurationRetriever().Get(B2CKeysUri, CancellationToken.None);
            TokenValidationParametersWrapper tokenValidationParameters = WrapperHelpers.CreateTokenValidationParameters();

            tokenValidationParameters.RequireExpirationTime = true;
            tokenValidationParameters.RequireSignedTokens = true;
            tokenValidationParameters.SaveSigninToken = false;
            tokenValidationParameters.ValidateActor = false;
            tokenValidationParameters.ValidateAudience = true;
            tokenValidationParameters.ValidateIssuer = false;
            tokenValidationParameters.ValidateIssuerSigningKey = false;
            tokenValidationParameters.ValidateLifetime = true;
            tokenValidationParameters.ValidAudience = "00000003-0000-0000-c000-000000000000";
            tokenValidationParameters.ValidIssuer = null;
            tokenValidationParameters.ValidIssuers = null;
            tokenValidationParameters.IssuerSigningKeys = openIdConfiguration.SigningKeys;

            return tokenValidationParameters;
        }
    }
}
