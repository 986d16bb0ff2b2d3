/*
 * Runs the OAuth device code sign-in through the V2 token provider. BeginRequest starts the flow
 * and returns the code and message the user needs, plus the client id and scope it used. Poll
 * exchanges the device code for tokens and turns each failure into a status. The caller must pass
 * the deviceCode, clientId and scope from BeginRequest back into Poll and repeat the call while
 * the status is pending.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;

namespace Cyverex.ServiceManager.Office365.Providers;

internal sealed class DeviceCodeService : IDeviceCodeService
{
    private readonly ILog logger;
    private readonly IV2TokenProvider tokenProvider;

    public DeviceCodeService(ILog logger, IV2TokenProvider tokenProvider)
    {
        this.logger = logger;
        this.tokenProvider = tokenProvider;
    }

    public async Task<deviceCodeRequest> BeginRequest(GraphEndpoint endpoint, string username, string tenantName)
    {
        // Scopes are joined with single spaces, for example ["a", "b"] becomes "a b". A null
        // DefaultScope gives a null scope.
        var effectiveScope = endpoint.DefaultScope != null
            ? string.Join(' ', endpoint.DefaultScope)
            : null;
        DeviceCode code = await this.tokenProvider.BeginDeviceCodeAsync(username, tenantName, endpoint.ClientId, effectiveScope);
        // The response repeats the client id and effective scope, so polling can send exactly what
        // started the flow.
        return new deviceCodeRequest
        {
            clientId = endpoint.ClientId,
            scope = effectiveScope,
            deviceCode = code.Code,
            userCode = code.UserCode,
            message = code.Message,
            url = code.VerificationUri,
            interval = code.Interval
        };
    }

    /// <summary>
    /// Failures of the token call do not escape this method. Each one becomes a status plus error
    /// text in the returned response.
    /// </summary>
    public async Task<deviceCodeResponse> Poll(string username, string tenantName, string deviceCode, string clientId, string scope)
    {
        // Joining a one-element array just prints scope, with null printed as empty.
        this.logger.Info($"Polling deviceCode. Username: '{username}' Tenant: '{tenantName}' Client: '{clientId}' Scope: '{string.Join(' ', new[] { scope })}'");

        // Starts as unknown, so any failure not recognised below is reported as unknown along with
        // its error text.
        var result = new deviceCodeResponse
        {
            status = deviceCodeStatus.unknown,
        };
        try
        {
            // Throws until the user finishes signing in at the verification page; the caller keeps
            // polling while the status is pending.
            AuthToken token = await this.tokenProvider.DeviceCodeTokenAsync(username, deviceCode, tenantName, clientId, scope);

            // On success the access, refresh and id tokens are copied into the response and error
            // stays unset.
            result.status = deviceCodeStatus.success;
            result.accessToken = token.AccessToken;
            result.refreshToken = token.Refresh_token;
            result.idToken = token.IdToken;
            return result;
        }
        catch (OfficeLogonFailedException ex)
        {
            this.logger.InfoFormat("Error: {0}", ex);

            if (ex.MsalError != null)
            {
                // Error names are matched case-insensitively; any other error keeps the unknown
                // status.
                if (StringComparer.OrdinalIgnoreCase.Equals("authorization_pending", ex.MsalError.Error))
                {
                    result.status = deviceCodeStatus.pending;
                }
                else if (StringComparer.OrdinalIgnoreCase.Equals("authorization_declined", ex.MsalError.Error))
                {
                    result.status = deviceCodeStatus.declined;
                }
                else if (StringComparer.OrdinalIgnoreCase.Equals("bad_verification_code", ex.MsalError.Error))
                {
                    result.status = deviceCodeStatus.badCode;
                }
                else if (StringComparer.OrdinalIgnoreCase.Equals("expired_token", ex.MsalError.Error))
                {
                    result.status = deviceCodeStatus.expired;
                }

                // The provider's description is returned for every MSAL error, including pending,
                // so callers can show it.
                result.error = ex.MsalError.ErrorDescription;
            }
            else
            {
                // Without MSAL detail the status stays unknown and only the exception message is
                // reported.
                result.error = ex.Message;
            }
        }
        catch (Exception ex)
        {
            // Any other exception also keeps the unknown status and is logged at info level rather
            // than as an error.
            this.logger.InfoFormat("Error: {0}", ex);
            result.error = ex.Message;
        }

        return result;
    }
}
