/*
 * Maps exceptions from Microsoft Graph calls to specific exception types that callers can catch by
 * type. TranslateAsync acts only when the endpoint's ApiUrl matches the configured "MsGraph"
 * endpoint; otherwise it returns null, which lets the next translator in the request caller's list
 * try. Translate runs an ordered chain of checks on the HTTP status, on the Graph error code
 * (compared ignoring case) and on substrings of the exception message. The first match wins, so
 * narrower rules must stay ahead of broader ones. A ServiceException that matches no rule becomes
 * a plain MsGraphException, and other exceptions are returned unchanged.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.Graph;
using Newtonsoft.Json;
using static Cyverex.ServiceManager.Common.Contracts.Extensions.ExceptionExtension;

namespace Cyverex.ServiceManager.Office365
{
    public class GraphErrorTranslator : IGraphErrorTranslator
    {
        /// <summary>
        /// Resolved once in the constructor; TranslateAsync compares endpoints only by their
        /// ApiUrl.
        /// </summary>
        private readonly GraphEndpoint msgEndpoint;
        private readonly ILog logger;

        /// <summary>
        /// Message fragments, matched by CheckMessage as case-sensitive substrings of the exception
        /// message.
        /// </summary>
        private const string RefAlreadyExists = "One or more added object references already exist";
        private const string BadlyFormedToken = "Badly formed token";
        private const string InvalidDeltaLink = "Invalid deltaLink";
        private const string OldDeltaLink = "DeltaLink older";
        private const string FailedBackendRequest = "Failed to execute backend request";
        private const string SkypeFailed = "Failed to execute Skype backend request";
        private const string NoTeamFound = "No team found";
        private const string PageNotFound = "404 page not found";
        /// <summary>
        /// Graph error codes, matched by CheckNativeCode against Error.Code ignoring case.
        /// </summary>
        private const string CodeUnsupportedQuery = "Request_UnsupportedQuery";
        private const string CodeUnknownError = "UnknownError";
        private const string ErrorItemNotFound = "ErrorItemNotFound";
        private const string CodeTooManyRetries = "tooManyRetries";
        private const string CodeGeneralException = "generalException";
        private const string CodeMissinfSelfTarget = "scopeReadWriteMissingForSelfTarget";
        private const string UnexpectedException = "Unexpected exception returned from the service.";
        /// <summary>
        /// Further message fragments, also matched by CheckMessage.
        /// </summary>
        private const string ConflictingObject = "A conflicting object with one or more of the specified property values is present in the directory";
        private const string StoreItemNotFound = "The specified object was not found in the store";
        private const string NoMailboxSendFailed = "SendOnly cannot be used by a user without a mailbox";
        private const string RestoreNotSupported = "Directory object doesn't support restore yet";
        private const string TeamOngoingUpdate = "Another update to this team is ongoing";

        public GraphErrorTranslator(IServiceEndpoints endpoints, ILog logger)
        {
            msgEndpoint = endpoints.GetServiceEndpoint("MsGraph");
            this.logger = logger;
        }

        public Task<Exception?> TranslateAsync(Exception ex, GraphEndpoint endpoint, string url)
        {
            // Two null ApiUrls compare equal, so translation also runs when both the given and the
            // configured endpoint lack one.
            if (endpoint?.ApiUrl != msgEndpoint?.ApiUrl)
            {
                return Task.FromResult((Exception?)null);
            }

            return Task.FromResult(Translate(ex, url));
        }

        /// <summary>
        /// Translate MsGraph api <see cref="ServiceException"/> to a more specific exception type that we can handle by name.
        /// </summary>
        /// <param name="ex">The exception to translate</param>
        /// <param name="url">The full query URL</param>
        /// <returns>The translated exception, or the original one when it is not a Graph service error</returns>
        private Exception Translate(Exception ex, string url)
        {
            // If a StatusCodeException is already among the inner exceptions, it is returned
            // instead of being wrapped again.
            var contained = ex.FindInnerException<StatusCodeException>();

            //Avoid double wrapping for inner exceptions
            if (contained is not null)
            {
                return contained;
            }

            // Only a NullReferenceException whose Source is "Microsoft.Graph.Core" is replaced.
            // Any other one falls through and is returned unchanged by the next check.
            if (ex is NullReferenceException)
            {
                //This happens occasionally inside Graph libs when reading response stream. Seems to occur after a connection reset.
                if (ex.Source?.Equals("Microsoft.Graph.Core") ?? false)
                {
                    logger.Error($"NullReferenceException from MSGraph Core. Url: {url}", ex);
                    return new UnexpectedResponseException(Errors.Office_UnexpectedErrorStream);
                }
            }

            if (ex is not ServiceException)
            {
                return ex;
            }

            var error = ex as ServiceException;
            // A status of 0 carries no HTTP status, so the inner exception is returned in place of
            // the ServiceException.
            if (error.StatusCode == 0 && error.InnerException is not null)
            {
                return error.InnerException;
            }

            // Built once here and attached to the results that carry a source.
            var source = ExceptionSource.Graph.WithAddress(url);

            // Two different BadRequest messages, this one and ConflictingObject, both map to
            // ReferenceExistsException.
            if (error.StatusCode == System.Net.HttpStatusCode.BadRequest && CheckMessage(error, RefAlreadyExists))
            {
                return new ReferenceExistsException(error, source);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.BadRequest && CheckMessage(error, RestoreNotSupported))
            {
                return new NotImplementedStatusException(error?.Message);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.BadRequest && CheckMessage(error, ConflictingObject))
            {
                return new ReferenceExistsException(error, source);
            }

            // The gateway and throttling rules match either the HTTP status or an error code equal
            // to the enum name. For example, a 400 response with code "TooManyRequests" or
            // "tooManyRetries" still yields TooManyRequestsException.
            if (error.StatusCode == System.Net.HttpStatusCode.BadGateway || CheckNativeCode(error, System.Net.HttpStatusCode.BadGateway))
            {
                return new BadGatewayException(error.Message, source, error);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.GatewayTimeout || CheckNativeCode(error, System.Net.HttpStatusCode.GatewayTimeout))
            {
                return new GatewayTimeoutException(error.Message, source, error);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.TooManyRequests || CheckNativeCode(error, System.Net.HttpStatusCode.TooManyRequests) || CheckNativeCode(error, CodeTooManyRetries))
            {
                return new TooManyRequestsException(error.Message, source, error);
            }

            // Matches under any status; the URL is passed on only when it is non-empty.
            if (CheckMessage(error, SkypeFailed))
            {
                if (!string.IsNullOrEmpty(url))
                {
                    return new FailedSkypeRequestException(error.StatusCode, url);
                }

                return new FailedSkypeRequestException(error.StatusCode);
            }

            // The specific 404 rules here and below must stay ahead of the general not-found rule,
            // which would otherwise catch them.
            if (error.StatusCode == System.Net.HttpStatusCode.NotFound && CheckMessage(error, NoTeamFound))
            {
                return new TeamNotFoundException(error.Message, url);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.NotFound && CheckNativeCode(error, ErrorItemNotFound) && CheckMessage(error, StoreItemNotFound))
            {
                return new StoreObjectNotFoundException(error.Message);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.BadRequest && CheckMessage(error, NoMailboxSendFailed))
            {
                return new NoMailboxSendFailedException();
            }

            // Checked before both the general 404 rule and the UnknownError rule, either of which
            // would otherwise take this case.
            if (CheckMessage(error, PageNotFound) && CheckNativeCode(error, CodeUnknownError))
            {
                return new FailedRequestException(error);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.NotFound || CheckNativeCode(error, System.Net.HttpStatusCode.NotFound))
            {
                // A message that starts with an HTML doctype is replaced by the generic not-found
                // text instead of showing the page.
                if (error.Error?.Message?.StartsWith("<!DOCTYPE") == true)
                {
                    return new MsGraphNotFoundException(Errors.Office_GenericNotFound, error, source);
                }

                return new MsGraphNotFoundException(error, source);
            }

            // A badly formed token is treated as a corrupted delta, just like invalid or outdated
            // delta links under Request_UnsupportedQuery.
            if (error.StatusCode == System.Net.HttpStatusCode.BadRequest && CheckMessage(error, BadlyFormedToken))
            {
                return new CorruptedDeltaException(error);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.InternalServerError && CheckMessage(error, FailedBackendRequest))
            {
                return new FailedRequestException(error);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.BadRequest && CheckMessage(error, TeamOngoingUpdate))
            {
                return new OngoingTeamUpdateException(url, error);
            }

            if (error.StatusCode == System.Net.HttpStatusCode.Forbidden && CheckNativeCode(error, CodeMissinfSelfTarget))
            {
                return new SelfTargetScopeMissingException(error);
            }

            // Matches under any status; the delta-link message fragments are checked first and win
            // over the plain unsupported-query result.
            if (CheckNativeCode(error, CodeUnsupportedQuery))
            {
                if (error.Message is not null)
                {
                    if (error.Message.Contains(InvalidDeltaLink) || error.Message.Contains(OldDeltaLink))
                    {
                        return new CorruptedDeltaException(error);
                    }
                }

                return new UnsupportedQueryException(error);
            }

            if (CheckNativeCode(error, CodeUnknownError))
            {
                // The message is formatted with the status code, and with the URL as well when one
                // is known.
                if (string.IsNullOrEmpty(url))
                {
                    return new MsGraphException(error.StatusCode, string.Format(Errors.Office_UnexpectedError, error.StatusCode));
                }

                return new MsGraphException(error.StatusCode, string.Format(Errors.Office_UnexpectedErrorResource, error.StatusCode, url));
            }

            // ExtractResponse returns null when the body cannot be parsed or has no message, and
            // that null is passed into MsGraphException.
            if (CheckNativeCode(error, CodeGeneralException) && error.RawResponseBody is not null)
            {
                var msg = ExtractResponse(error.RawResponseBody);

                return new MsGraphException(error, msg);
            }

            // A 500 that no earlier rule matched gets the Graph service error text built from
            // GetMessage().
            if (error.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                return new MsGraphException(error, string.Format(Errors.Office_GraphServiceError, error.GetMessage()));
            }

            return new MsGraphException(error);
        }

        /// <summary>
        /// string.Contains(string) is ordinal and case-sensitive, so the casing of each fragment
        /// must match the service's message exactly.
        /// </summary>
        private static bool CheckMessage(ServiceException ex, string msg)
        {
            return ex.Message is not null && ex.Message.Contains(msg);
        }

        private static bool CheckNativeCode(ServiceException ex, string code)
        {
            // A null Error or a null Code never matches.
            return ex.Error?.Code is not null && ex.Error.Code.Equals(code, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool CheckNativeCode(ServiceException ex, System.Net.HttpStatusCode code)
        {
            // Compares against the enum member name, so HttpStatusCode.NotFound becomes
            // "NotFound".
            return CheckNativeCode(ex, code.ToString());
        }

        /// <summary>
        /// First tries the OData error shape, which carries a nested message value and a code. If
        /// that shape has no message, it tries a flat ErrorDetails object. It returns null when
        /// neither has a message or when parsing throws.
        /// </summary>
        private static ErrorDetails ExtractResponse(string response)
        {
            try
            {
                var error = JsonConvert.DeserializeObject<GraphError>(response);

                if (error?.ODataError is not null)
                {
                    if (error?.ODataError.Message is not null)
                    {
                        return new ErrorDetails
                        {
                            Message = error.ODataError.Message.Value,
                            Code = error.ODataError.Code
                        };
                    }
                }

                var msg = JsonConvert.DeserializeObject<ErrorDetails>(response);
                if (msg is not null && msg.Message is not null)
                {
                    return msg;
                }
            }
            catch (Exception)
            {
                //It's just a message
            }

            return null;
        }
    }
}
