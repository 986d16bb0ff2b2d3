/*
 * Checks Office 365 sign-in material for the management application: a token must come from the
 * client of the configured Graph endpoint and belong to the named account, an account must hold
 * the role whose template id is held in the constant, and a password logon is probed so that MFA
 * demands surface as their own exception. The role check looks first in the token's wids values
 * and calls Graph's memberOf query only when the token does not settle it. Graph clients come from
 * the injected factory, built either from a token or from account, password and tenant. MFA error
 * codes come from the bound options, and the readonly fields never change after construction.
 */
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Providers
{
    /// <summary>
    /// Authentication methods.
    /// </summary>
    internal sealed class AuthService : IAuthService
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="graphClientFactory">Office Request Factory.</param>
        /// <param name="serviceEndpoints">Office Endpoints.</param>
        /// <param name="appOptions">Management Application options.</param>
        public AuthService(ILog logger, IGraphClientFactory graphClientFactory, IServiceEndpoints serviceEndpoints, IOptions<ManagementApplication> appOptions)
        {
            this.logger = logger;
            this.graphClientFactory = graphClientFactory;
            this.serviceEndpoints = serviceEndpoints;
            // The options value is captured once here, and every later MFA check uses this
            // instance.
            this.application = appOptions.Value;
        }

        private readonly ILog logger;
        private readonly IGraphClientFactory graphClientFactory;
        private readonly IServiceEndpoints serviceEndpoints;
        private readonly ManagementApplication application;


        /// <summary>
        /// Validates the token.
        /// 
        /// Throws if not valid.
        /// </summary>
        /// <param name="token">Token to validate.</param>
        /// <param name="account">Account to validate.</param>
        /// <param name="serviceId">Service id.</param>
        public Task ValidateTokenAsync(AuthToken token, string account, string serviceId)
        {
            logger.Info("Validating token for tenant, account: " + account);

            // EnsureArg throws ArgumentNullException for any of these, after the log line above
            // has already run.
            EnsureArg.IsNotNull(token, nameof(token));
            EnsureArg.IsNotNull(token.AccessToken, "AccessToken");
            EnsureArg.IsNotNull(account, nameof(account));

            // Get the office-admin service endpoint.
            GraphEndpoint graphEndpoint = serviceEndpoints
                .GetServiceEndpoint(serviceId);

            // The comparison is ordinal and ignores case, so "ABC" matches "abc"; a null on either
            // side matches only another null.
            if (!StringComparer.OrdinalIgnoreCase.Equals(token.ClientId(), graphEndpoint.ClientId))
            {
                throw new InvalidOperationException("appid");
            }

            // The account follows the same rule, so a token UPN of "Admin" passes for the account
            // "admin".
            if (!StringComparer.OrdinalIgnoreCase.Equals(token.Upn(), account))
            {
                // The message shows the token's Name() value beside the requested account.
                throw new InvalidOperationException(string.Format(
                    Messages.Creds_TokenCredIdentityIdFailed,
                    token.Name(),
                    account));
            }

            // Nothing is awaited, so a failed check throws at the call itself rather than from a
            // faulted task.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Matched against the token's wids entries and against the roleTemplateId of each
        /// directory role returned by Graph.
        /// </summary>
        private const string GlobaAdminTemplateId = "62e90394-69f5-4237-9190-012177145e10";

        /// <summary>
        /// Checks to see if the account has the global admin role.
        /// Throws <see cref="UserRoleMissingException"/> if not.
        /// </summary>
        /// <param name="token">Auth Token</param>
        /// <param name="account">Account.</param>
        /// <param name="tenantName">Tenant.</param>
        public async Task EnsureGlobalAdminAsync(AuthToken token, string account, string tenantName)
        {
            // Errors from the Graph fallback propagate unchanged; only a false result becomes
            // UserRoleMissingException.
            var isGlobalAdmin = await HasGlobalAdminRoleAsync(token, account, tenantName);

            if (!isGlobalAdmin)
            {
                throw new UserRoleMissingException("Global admin");
            }
        }

        public async Task<bool> HasGlobalAdminRoleAsync(AuthToken token, string account, string tenantName)
        {
            logger.Info($"Is account in global admin. Tenant: {tenantName} Account: {account}");

            // Check if the role is in the token.

            var wids = token.Wids();
            // Using "?." with "== true" makes a null wids list count as not found, so control
            // falls through to the Graph query instead of throwing.
            if (wids?.Any(d => d.IsIdEqual(GlobaAdminTemplateId)) == true)
            {
                logger.Info($"User {account} is a member of a global admin role (token check).");

                return true;
            }

            // Fallback to query.
            IGraphClient graphClient = graphClientFactory
                .GetMsGraphClient(token);

            // Asks Graph for the token user's directory-role memberships and selects only
            // roleTemplateId; account itself is used here only in log lines.
            GraphSearchResponse<DirectoryRole> roles = await graphClient
                .GetEntityAsync<GraphSearchResponse<DirectoryRole>>("/me/memberOf/microsoft.graph.directoryRole",
                    new SelectOption[]
                    {
                        new SelectOption("roleTemplateId")
                    });

            // A null response, null Values, or roles without a template id all yield null, which
            // is read as not a member.
            var userRole = roles?.Values?.FirstOrDefault(item => item.RoleTemplateId != null && item.RoleTemplateId.IsIdEqual(GlobaAdminTemplateId));

            if (userRole != null)
            {
                logger.Info($"User {account} is a member of a global admin role.");
            } else
            {
                logger.Info($"User {account} is NOT a member of a global admin role.");
            }

            return userRole != null;
        }

        /// <summary>
        /// Validates the an MSAL logon attempts results.
        /// This is used to check if the users account  needs MFA.
        /// </summary>
        /// <param name="tenantName">Tenant.</param>
        /// <param name="account">Account.</param>
        /// <param name="password">Password.</param>
        public async Task ValidateCredentialMfaAsync(string tenantName, string account, string password)
        {
            logger.Info($"Validating credentials for MFA. Tenant: {tenantName} Account: {account}");

            try
            {
                IGraphClient graphClient = graphClientFactory.GetMsGraphClient(account, password, tenantName);

                // The "/me" read only exercises the password logon, and its result is discarded.
                await graphClient.GetEntityAsync<GraphObject>("/me");
            } 
            catch (OfficeLogonFailedException ex)
            {
                // MFA is recognised when any code from the failure also appears in the configured
                // MfaErrorCodes; for example, codes {a, b} match configured {b}. If either list is
                // null, the test is skipped.
                if (ex.MsalError?.ErrorCodes != null
                    && application.MfaErrorCodes != null
                    && ex.MsalError.ErrorCodes.Intersect(application.MfaErrorCodes).Any())
                {
                    throw new MfaRequiredException(tenantName, ex.MsalError);
                }

                // When no MFA code matches, the original OfficeLogonFailedException is rethrown
                // with its stack intact, and other exception types are never caught here.
                throw;
            }
        }

    }
}
