/*
 * Converts sign-in HTTP failures and Graph error objects into the exception types the rest of the
 * code raises. The sign-in path reads the error body, builds a readable description and picks a
 * consent-specific exception when consent was not granted.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Resources;
using Flurl.Http;
using Microsoft.Graph;
using System.Net;

namespace Cyverex.ServiceManager.Office365.Extensions;

public static class ExceptionExtension
{
    /// <summary>
    /// Error code that marks consent as not granted, matched both numerically and in the message
    /// text.
    /// </summary>
    private const int CodeConsentNotGranted = 65001;

    public static async Task<OfficeLogonFailedException> TranslateMsalAsync(
        this FlurlHttpException ex,
        string tenantId,
        string username)
    {
        var tenant = !string.IsNullOrEmpty(tenantId) && !tenantId.Equals("common")
            ? tenantId
            : username.Split("@").Skip(1).FirstOrDefault();

        // Reads the failed response body as a sign-in error; the message may be null when no
        // usable error is present.
        var msalError = await ex.GetResponseJsonAsync<MsalError>();
        // The error message can hold an "{EmailHidden}" placeholder, which is replaced with the
        // username.
        var msg = msalError?.GetErrorMessage()?.Replace("{EmailHidden}", username);

        var description = string.Format(Errors.Office_LogonFailed, tenant);

        // Falls back to the innermost exception message when the response gave no message.
        var innerMsg = string.IsNullOrEmpty(msg) ? ex?.GetInnerMostMessage() : msg;
        if (!string.IsNullOrEmpty(innerMsg))
            description += $" {innerMsg}";

        // Consent is detected either from the error code list or from the code embedded as
        // "AADSTS65001" in the message.
        if (msalError?.ErrorCodes?.Contains(CodeConsentNotGranted) == true
            || msg != null && msg.Contains($"AADSTS{CodeConsentNotGranted}"))
        {
            return new ConsentNotGrantedException(tenant, description, msalError, ex);
        }

        return new(tenant, description, msalError, ex);
    }

    public static Exception Translate(this Error error, int code)
    {
        // A code of 0 is reported as 400.
        return new ServiceException(
            error,
            null,
            (HttpStatusCode)(code == 0 ? 400 : code));
    }
}
