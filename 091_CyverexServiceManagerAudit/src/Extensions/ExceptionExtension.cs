/*
 * Turns a failed Flurl HTTP call into a more specific exception by reading the response body as a
 * ManageApiResponse and checking its error code. Exact code matches are tried first, then a prefix
 * match on a 400 response. Anything else becomes a general ManageOfficeException that carries the
 * status, code and message.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts.Exceptions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Flurl.Http;

namespace Cyverex.ServiceManager.Audit.Extensions;

/// <summary>
/// For internal use. You can add additional documentation by updating the associated markdown file
/// </summary>
public static class ExceptionExtension
{
    /// <summary>
    /// Error codes from the response body are compared with these constants as exact text.
    /// DisabledLog is used as a prefix.
    /// </summary>
    private const string DisabledLog = "StartSubscription";
    private const string DisabledCode = "AF20023";
    private const string AlreadyEnabledCode = "AF20024";
    private const string ActivityFeedReadPermissions = "AF10001";
    private const string InternalErrorCode = "AF50000";

    public static async Task<Exception> TranslateAsync(this FlurlHttpException ex)
    {
        var error = await ex.GetErrorDetailsAsync<ManageApiResponse>();

        // With no readable error body, the original Flurl exception is handed back untouched.
        if (error == default)
        {
            return ex;
        }

        if (error.Error?.Code != null && error.Error?.Code == DisabledCode)
        {
            // The service's message is used when present, and the HTTP exception's own message
            // otherwise.
            return new SubscriptionDisabledException(error.Error.Code, error.Error.Message ?? ex.Message, ex);
        }

        if (error.Error?.Code != null && error.Error?.Code == AlreadyEnabledCode)
        {
            return new SubscriptionAlreadyEnabledException(error.Error.Code, error.Error.Message ?? ex.Message, ex);
        }

        if (error.Error?.Code != null && error.Error?.Code == ActivityFeedReadPermissions)
        {
            // When the exception has no status code, for instance because no response came back,
            // 400 Bad Request is used instead.
            return new FeedReadPermissionException(ex.GetStatusCode() ?? HttpStatusCode.BadRequest,
                error.Error?.Code, error.Error?.Message);
        }

        if (error.Error?.Code != null && error.Error?.Code == InternalErrorCode)
        {
            return new ManageOfficeInternalErrorException(ex.GetStatusCode() ?? HttpStatusCode.BadRequest,
                error.Error?.Code, error.Error?.Message);
        }

        // This branch needs both a 400 status and a code that begins with the prefix. A 400 whose
        // code does not match falls through to the general exception below.
        if (ex.GetStatusCode() == HttpStatusCode.BadRequest && error.Error?.Code != null && error.Error.Code.StartsWith(DisabledLog))
        {
            throw new UnifiedLogDisabledException();
        }

        // This is the fallback for every other code, including a missing error object, in which
        // case code and message are null.
        return new ManageOfficeException(ex.GetStatusCode() ?? HttpStatusCode.BadRequest,
            error.Error?.Code, error.Error?.Message);
    }
}
