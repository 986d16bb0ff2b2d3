/*
 * Answers who the signed-in user is and which directory roles they hold, and checks tokens and
 * password sign-ins on their behalf. ValidateTokenAsync compares a token's client id and user
 * principal name with the registered endpoint and the expected account. GetAuthenticatedUserAsync
 * runs in three steps: from a tenant and service it fetches a token, from a token it reads the
 * role ids claim, and when that claim is absent it queries Microsoft Graph through a client. Role
 * template ids become AzureDirectoryRole values only through the fixed table built in the
 * constructor. ValidateCredentialMfaAsync signs in with a password and reports MFA-related logon
 * failures as MfaRequiredException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Resources = Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Office365.Providers;

internal sealed class AzureAuthChecker : IAzureAuthChecker
{
    private readonly ILog logger;
    private readonly IGraphClientFactory graphClientFactory;
    private readonly IServiceEndpoints serviceEndpoints;
    private readonly ManagementApplication application;
    private readonly ITokenService tokenService;
    /// <summary>
    /// Keys are role template ids matched through IsIdEqual in IdsToRoles; any id not in this table
    /// is dropped from a user's roles.
    /// </summary>
    private readonly Dictionary<string, AzureDirectoryRole> roles;

    public AzureAuthChecker(
        ILog logger,
        ITokenService tokenService,
        IGraphClientFactory graphClientFactory,
        IServiceEndpoints serviceEndpoints,
        IOptions<ManagementApplication> appOptions)
    {
        this.logger = logger;
        this.graphClientFactory = graphClientFactory;
        this.serviceEndpoints = serviceEndpoints;
        this.tokenService = tokenService;
        this.application = appOptions.Value;
        this.roles = new()
        {
            { "62e90394-69f5-4237-9190-012177145e10", AzureDirectoryRole.GlobaAdmin },
            { "f2ef992c-3afb-46b9-b7cf-a126ee74c451", AzureDirectoryRole.GlobaReader },
            { "5d6b6bb7-de71-4623-b4af-96380a352509", AzureDirectoryRole.SecurityReader },
            { "88d8e3e3-8f55-4a1e-953a-9b9898b8876b", AzureDirectoryRole.DirectoryReader },
            { "69091246-20e8-4a56-aa4d-066075b2a7a8", AzureDirectoryRole.TeamsAdmin }
        };
    }

    /// <summary>
    /// Runs synchronously: it either throws InvalidOperationException or returns an already
    /// completed task. clientId itself is not null-checked here; it only selects the endpoint whose
    /// client id the token must carry.
    /// </summary>
    public Task ValidateTokenAsync(AuthToken token, string account, string clientId)
    {
        this.logger.Info($"Validating token for tenant, account: {account}");
        _ = EnsureArg.IsNotNull(token, nameof(token));
        _ = EnsureArg.IsNotNull(token.AccessToken, nameof(token.AccessToken));
        _ = EnsureArg.IsNotNull(account, nameof(account));

        GraphEndpoint graphEndpoint = this.serviceEndpoints.GetServiceEndpoint(clientId);

        // Verify caller app
        string tokenClientId = token.ClientId();
        // Case is ignored, so a token whose client id differs only in letter case still passes.
        if (!StringComparer.OrdinalIgnoreCase.Equals(tokenClientId, graphEndpoint.ClientId))
        {
            throw new InvalidOperationException("appid");
        }

        // Verify identity
        string pupn = token.Upn();
        // The identity check uses the UPN claim, but the failure message shows the token's Name
        // claim next to the expected account.
        if (!StringComparer.OrdinalIgnoreCase.Equals(pupn, account))
        {
            throw new InvalidOperationException(
                string.Format(
                    Resources.Messages.Creds_TokenCredIdentityIdFailed,
                    token.Name(),
                    account));
        }

        return Task.CompletedTask;
    }

    public async Task<AuthenticatedAzureUser> GetAuthenticatedUserAsync(string tenantId, string serviceId)
    {
        var svcEndpoint = this.serviceEndpoints.GetServiceEndpoint(serviceId);
        var token = await this.tokenService.GetTokenAsync(tenantId, svcEndpoint.Resource, svcEndpoint.ClientId, svcEndpoint.ServiceType);
        return await this.GetAuthenticatedUserAsync(token);
    }

    public async Task<AuthenticatedAzureUser> GetAuthenticatedUserAsync(AuthToken token)
    {
        AuthenticatedAzureUser? user = null;

        // A non-empty role ids claim lets roles, id and name come straight from token claims with
        // no network call. An empty or missing claim falls through to the Graph query.
        string[]? wids = token.Wids();
        if (wids is not null && wids.Any())
        {
            user = new AuthenticatedAzureUser
            {
                Roles = this.IdsToRoles(token.Wids()),
                Id = token.UserId(),
                Name = token.Upn(),
                Token = token
            };
        }
        else
        {
            var client = this.graphClientFactory.GetMsGraphClient(token);
            user = await this.GetAuthenticatedUserAsync(client);
        }

        // Both branches assign user or throw, so Roles is read on a set object here.
        this.logger.Info($"User {token.Upn()} is a member of roles: {string.Join(", ", user.Roles.Select(c => c.ToString()))}");
        return user;
    }

    /// <param name="client">The Graph client.</param>
    /// <exception cref="NotFoundException">Thrown if the user id cannot be retrieved.</exception>
    public async Task<AuthenticatedAzureUser> GetAuthenticatedUserAsync(IGraphClient client)
    {
        // Only roleTemplateId is selected, because that is all IdsToRoles compares. A null result
        // leaves Roles empty rather than failing.
        var roles = await client.GetEntitiesAsync<DirectoryRole>(
            "/me/memberOf/microsoft.graph.directoryRole",
            new[] { new SelectOption("roleTemplateId") });
        GraphObject user = await client.GetEntityAsync<GraphObject>("/me", new[] { new SelectOption("id", "userPrincipalName") });

        string id = user.GetId();
        // A null or empty id is treated as not found: it is logged as a warning and then thrown as
        // NotFoundException, so no user without an id is returned.
        if (string.IsNullOrEmpty(user.GetId()))
        {
            this.logger.Warn("Unable to retrieve a user Id.");
            throw new NotFoundException(Resources.Errors.Config_UnableRetrieveUserId);
        }

        var authenticatedUser = new AuthenticatedAzureUser
        {
            Id = id,
            Name = user.Get<string?>("userPrincipalName"),
            Roles = this.IdsToRoles(roles?.Values.Select(c => c.RoleTemplateId))
        };

        return authenticatedUser;
    }

    public async Task ValidateCredentialMfaAsync(string tenantName, string account, string password)
    {
        this.logger.Info($"Validating credentials for MFA. Tenant: {tenantName} Account: {account}");

        try
        {
            var client = this.graphClientFactory.GetMsGraphClient(account, password, tenantName);
            // The request only has to succeed. A failed password sign-in surfaces as
            // OfficeLogonFailedException.
            var user = await client.GetEntityAsync<GraphObject>("/me");
        }
        catch (OfficeLogonFailedException ex)
        {
            // The exception is converted only when both code lists exist and share at least one
            // code. For example, error codes {A, B} against configured {B} become
            // MfaRequiredException. Every other logon failure is rethrown unchanged.
            if (ex.MsalError?.ErrorCodes is not null && this.application.MfaErrorCodes is not null && ex.MsalError.ErrorCodes.Intersect(this.application.MfaErrorCodes).Any())
            {
                throw new MfaRequiredException(tenantName, ex.MsalError);
            }

            throw;
        }
    }

    /// <summary>
    /// Walks the role table, not the input, so input ids not in the table are ignored and repeated
    /// ids yield one role. For example, ids [62e90394…, 62e90394…, an unknown id] give
    /// {GlobaAdmin}. Null or empty input gives an empty sequence.
    /// </summary>
    private IEnumerable<AzureDirectoryRole> IdsToRoles(IEnumerable<string>? wids)
    {
        return wids is null || !wids.Any()
            ? Enumerable.Empty<AzureDirectoryRole>()
            : this.roles.Where(r => wids.Any(w => w.IsIdEqual(r.Key))).Select(c => c.Value).ToHashSet();
    }
}
