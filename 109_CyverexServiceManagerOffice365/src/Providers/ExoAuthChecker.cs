/*
 * Checks whether an access token can reach several Exchange Online admin API areas and records
 * each failure on an AuthenticatedExoUser. The tenant-id overload gets an EXO token through the
 * endpoint and token services, then passes it to the token overload. That overload first takes the
 * Azure user check as its base. It then sends four separate requests: mailbox, recipient,
 * recipient with permissions expanded, and an audit-log cmdlet call. Each failure is logged and
 * turned into a readable exception by TranslateAsync.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Contracts.Models.Common;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Flurl;
using Flurl.Http;
using log4net;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Providers;

/// <summary>
/// Responsible for checking Exchange Online authentication
/// </summary>
internal sealed class ExoAuthChecker : IExoAuthChecker
{
    private readonly ILog logger;
    private readonly IServiceEndpoints serviceEndpoints;
    private readonly ITokenService tokenService;
    private readonly IAzureAuthChecker azureAuthChecker;

    /// <summary>
    /// Creates a new instance of <see cref="ExoAuthChecker"/>
    /// </summary>
    public ExoAuthChecker(
        ILog logger,
        ITokenService tokenService,
        IAzureAuthChecker azureAuthChecker,
        IServiceEndpoints serviceEndpoints)
    {
        this.logger = logger;
        this.serviceEndpoints = serviceEndpoints;
        this.tokenService = tokenService;
        this.azureAuthChecker = azureAuthChecker;
    }

    /// <inheritdoc />
    public async Task<AuthenticatedExoUser> GetAuthenticatedUserAsync(string tenantId)
    {
        var endpoint = serviceEndpoints.GetServiceEndpoint("EXO");
        // The token is requested for the resource, client id and service type of the endpoint
        // registered under "EXO".
        var token = await this.tokenService.GetTokenAsync(tenantId, endpoint.Resource, endpoint.ClientId, endpoint.ServiceType);

        return await GetAuthenticatedUserAsync(token);
    }
    
    /// <inheritdoc />
    public async Task<AuthenticatedExoUser> GetAuthenticatedUserAsync(AuthToken authToken)
    {
        var tid = authToken.TenantId();
        var upn = authToken.Upn();

        // The Azure check runs before any EXO request and its result seeds the EXO result. If it
        // throws, the exception propagates and none of the EXO checks run.
        var authenticatedAzureUser = await azureAuthChecker.GetAuthenticatedUserAsync(authToken);
        var result = new AuthenticatedExoUser(authenticatedAzureUser);

        // The tenant id goes into the path of every request, and the UPN goes into each request's
        // X-AnchorMailbox header.
        string baseUrl = $"https://outlook.office365.com/adminapi/beta/{tid}";
        
        // Check Mailbox access
        try
        {
            // The response body is thrown away; only success matters. With Flurl's default
            // behaviour a non-success status throws, which sends it to the catch below.
            await $"{baseUrl}/mailbox"
                .WithHeader("Prefer", "odata.maxpagesize=1;")
                .WithHeader("X-AnchorMailbox", $"UPN:{upn}")
                .WithHeader("OData-Version", "4.0")
                .WithHeader("OData-MaxVersion", "4.0")
                .WithHeader("Authorization", "bearer " + authToken.AccessToken)
                .GetJsonAsync();
        }
        catch (Exception e)
        {
            logger.Warn("Failed EXO mbx access:", e);
            // A failure is stored and the method moves on, so one result can report several failed
            // checks at once.
            result.MailboxAccessFailure = await TranslateAsync(e);
        }

        // Check recipients access
        try
        {
            await $"{baseUrl}/recipient"
                .WithHeader("Prefer", "odata.maxpagesize=1;")
                .WithHeader("X-AnchorMailbox", $"UPN:{upn}")
                .WithHeader("OData-Version", "4.0")
                .WithHeader("OData-MaxVersion", "4.0")
                .WithHeader("Authorization", "bearer " + authToken.AccessToken)
                .GetJsonAsync();
        }
        catch (Exception e)
        {
            logger.Warn("Failed EXO recipient access:", e);
            result.RecipientAccessFailure = await TranslateAsync(e);
        }

        // Check recipient permissions access
        try
        {
            string expandTerm = "recipientPermission";
            string endpoint = "recipient";
            // This builds a URL such as ".../recipient?$expand=recipientPermission", which tests
            // whether permission data can be read alongside recipients.
            await $"{baseUrl}/{endpoint}?$expand={expandTerm}"
                .WithHeader("Prefer", "odata.maxpagesize=1;")
                .WithHeader("X-AnchorMailbox", $"UPN:{upn}")
                .WithHeader("OData-Version", "4.0")
                .WithHeader("OData-MaxVersion", "4.0")
                .WithHeader("Authorization", "bearer " + authToken.AccessToken)
                .GetJsonAsync();
        }
        catch (Exception e)
        {
            logger.Warn("Failed EXO recipient permission access:", e);
            result.RecipientPermissionsAccessFailure = await TranslateAsync(e);
        }
        
        // Check audit log access
        try
        {
            // The start is two days in the future and the end equals the start, so the search
            // window is empty. The call then only tests whether the cmdlet may be run.
            DateTime startTime = DateTime.UtcNow + TimeSpan.FromDays(2);
            DateTime endTime = startTime;

            var parameters = new Dictionary<string, object>
            {
                { "StartDate", startTime },
                { "EndDate", endTime },
                { "ResultSize", 1}, // We only care if the call is successful or not
            };
            var cmdletInput = new Dictionary<string, object>
            {
                { "CmdletName", "Search-AdminAuditLog" },
                { "Parameters", parameters }
            };
            var invokeVariables = new Dictionary<string, object>
            {
                { "CmdletInput", cmdletInput }
            };
            // This serializes to
            // {"CmdletInput":{"CmdletName":"Search-AdminAuditLog","Parameters":{...}}}, which is
            // the body posted to invokeCommand.
            string json = JsonConvert.SerializeObject(invokeVariables);

            await $"{baseUrl}/invokeCommand"
                .WithHeader("Prefer", "odata.maxpagesize=1;")
                .WithHeader("X-AnchorMailbox", $"UPN:{upn}")
                .WithHeader("OData-Version", "4.0")
                .WithHeader("OData-MaxVersion", "4.0")
                .WithHeader("Authorization", "bearer " + authToken.AccessToken)
                .WithHeader("Content-Type", "application/json")
                .PostStringAsync(json);
        }
        catch (Exception e)
        {
            logger.Warn("Failed EXO audit log access:", e);
            // Only a Forbidden status is recorded as an audit-log failure. Any other failure is
            // logged and otherwise ignored, and the stored value is the translated exception
            // passed through TranslateAsync again.
            e = await TranslateAsync(e);
            if (e.GetStatusCode() == System.Net.HttpStatusCode.Forbidden)
            {
                result.AuditLogAccessFailure = await TranslateAsync(e);
            }
        }

        return result;
    }

    private static async Task<Exception> TranslateAsync(Exception ex)
    {
        // The error body is parsed as a GraphFailureResponse. When it cannot be parsed or has no
        // error member, the original exception is returned unchanged.
        var errorResponse = await ex.GetErrorDetailsAsync<GraphFailureResponse>();
        if (errorResponse?.error == null)
        {
            return ex;
        }
        // A missing status code becomes the enum's zero value, and the message falls back to the
        // original exception's message.
        return new StatusCodeException(
            ex.GetStatusCode().GetValueOrDefault(),
            $"{errorResponse?.error?.message ?? ex.Message}"
        );
    }
}
