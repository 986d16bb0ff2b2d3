/*
 * Maps errors from Graph calls against the Exchange Online endpoint into Exchange-specific
 * exceptions, and returns null for any other endpoint. The checks run in a fixed order: an
 * existing StatusCodeException in the chain wins, then JSON parse failures, then ServiceException
 * cases by HTTP status, then fallbacks that pick the most specific available message. The first
 * Details entry of the error is split on '|', and its first, second, third and last segments drive
 * the not-found, access-denied and cmdlet-failure cases.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using log4net;
using Microsoft.Graph;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Exchange
{
    public class ExchangeErrorTranslator : IGraphErrorTranslator
    {
        private readonly ILog logger;
        private readonly GraphEndpoint exoEndpoint;
        private const string NotFoundMessage = "The operation couldn't be performed because object";
        private const string AdditionalInformation = "Additional information:";
        private const string ExoControllerOverloaded = @"(.*?)Domain controller (.+?) is overloaded";
        private const string CmdletExecError = "Error executing cmdlet";
        private const string CmdletNeedsProxy = "Cmdlet needs proxy";

        public ExchangeErrorTranslator(IServiceEndpoints endpoints, ILog logger)
        {
            this.logger = logger;
            this.exoEndpoint = endpoints.GetServiceEndpoint("EXO");
        }

        public Task<Exception> TranslateAsync(Exception ex, GraphEndpoint endpoint, string url)
        {
            // Endpoints are matched by API URL, and a null result tells the caller that this
            // translator does not handle the error.
            if (endpoint.ApiUrl != this.exoEndpoint.ApiUrl)
            {
                return Task.FromResult((Exception)null);
            }

            return Task.FromResult(Translate(ex, url));
        }

        private Exception Translate(Exception ex, string url)
        {
            // Searched before anything else, so an error that already carries a status code is
            // returned as found and not wrapped again.
            var existing = ex.FindInnerException<StatusCodeException>();
            if (existing != null)
            {
                return existing;
            }

            if (ex is JsonReaderException)
            {
                return new ExchangeInvalidResponseJson(ex);
            }

            if (!(ex is ServiceException serviceException))
            {
                return ex;
            }

            // Checked before any Error inspection, so these exceptions never reach the
            // status-based cases below.
            if (serviceException.StatusCode == 0 && serviceException.InnerException != null)
            {
                return serviceException.InnerException;
            }

            var detail = serviceException.Error?.Details?.FirstOrDefault();
            var details = detail?.Message?.Split('|');
            var inner = serviceException.Error?.InnerError;

            if (serviceException.Error is UnexpectedGraphError unexpected)
            {
                return new ExchangeGraphException(unexpected.Message ?? serviceException.Message, serviceException.StatusCode);
            }

            if (serviceException.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                if (detail == null || string.IsNullOrEmpty(detail.Message))
                {
                    return new ExchangeObjectNotFoundException(serviceException);
                }

                // Example: the detail "A|B|The operation couldn't be performed because object
                // 'abc' couldn't be found" gives the last segment. The text after the prefix
                // splits on apostrophes into " ", "abc" and " couldn't be found", so the id is
                // "abc", the resource message is formatted with it, and "A" is passed as the first
                // argument.
                if (details.Length > 2)
                {
                    var message = details.Last();
                    if (message.StartsWith(NotFoundMessage))
                    {
                        var oDataQuery = message.Substring(NotFoundMessage.Length).Split("'");
                        if (oDataQuery.Length > 1)
                        {
                            // The identifier is decoded only when it appears in the request URL.
                            // Decode returns GUIDs unchanged, and the raw text is kept when Decode
                            // returns null.
                            var id = url?.Contains(oDataQuery[1]) != true
                                ? oDataQuery[1]
                                : Decode(oDataQuery[1]) ?? oDataQuery[1];

                            message = string.Format(Resources.Messages.Exchange_ObjectNotFound, id);
                        }
                    }

                    return new ExchangeObjectNotFoundException(details[0], message, serviceException);
                }

                // With one or two segments, the whole detail message is kept.
                return new ExchangeObjectNotFoundException(detail.Message, serviceException);
            }

            if (serviceException.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                // Access denied needs at least three segments with "AccessDenied" in the second;
                // otherwise the checks continue on the inner or top-level message.
                if (details is { Length: > 2 })
                {
                    if (details[1].Contains("AccessDenied"))
                    {
                        return new ExchangeAccessDeniedException(details[0], details.Last(), serviceException);
                    }
                }

                var message = inner?.Message ?? serviceException.Message;
                if (message.Is(CmdletExecError))
                {
                    if (details is { Length: > 2 })
                    {
                        // The third segment replaces the generic message only when it is
                        // non-empty, and the new exception carries no inner exception.
                        if (!details[2].IsEmpty())
                        {
                            message = details[2];
                        }
                    }

                    return new ExchangeCmdletFailedException(message, null);
                }

                // Matches messages that name an overloaded domain controller anywhere in the text.
                // Other 500 errors fall through to the generic handling below.
                if (message != null && Regex.Match(message, ExoControllerOverloaded).Success)
                {
                    return new ExchangeControllerOverloadedException(message, serviceException);
                }
            }

            if (serviceException.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // Either message may carry the proxy prefix, and the inner message is preferred
                // for the exception text.
                if (serviceException.Message?.StartsWith(CmdletNeedsProxy) == true || inner?.Message?.StartsWith(CmdletNeedsProxy) == true)
                {
                    return new ExchangeMissingProxyException(inner?.Message ?? serviceException.Message, serviceException);
                }
            }

            var exchangeDetailsIndex = inner?.Message?.IndexOf(AdditionalInformation);
            // An index of 0 or a missing inner message skips this branch, so the text is cut only
            // when the marker follows some leading content. Example: "Failed. Additional
            // information: quota" yields "Additional information: quota", and the full exception
            // is logged.
            if (exchangeDetailsIndex > 0)
            {
                this.logger.Warn($"Exchange error details: {serviceException}");
                return new ExchangeGraphException(inner.Message[(int)exchangeDetailsIndex!..], serviceException);
            }

            // Without an inner message, the Error message is used, and failing that the
            // exception's own message.
            if (inner?.Message == null)
            {
                return new ExchangeGraphException(serviceException.Error?.Message ?? serviceException.Message, serviceException);
            }

            return new ExchangeGraphException(inner.Message, serviceException);
        }

        /// <summary>
        /// Returns GUID strings as they are, otherwise the UTF-8 text of the base64 bytes. Returns
        /// null when the input is not valid base64 or the conversion throws.
        /// </summary>
        private static string Decode(string base64)
        {
            try
            {
                if (Guid.TryParse(base64, out _))
                {
                    return base64;
                }

                // A buffer as long as the string is always large enough, because base64 decodes to
                // fewer bytes than it has characters.
                Span<byte> span = new byte[base64.Length];
                if (Convert.TryFromBase64String(base64, span, out var bytesParsed))
                {
                    var range = span.Slice(0, bytesParsed);
                    return Encoding.UTF8.GetString(range.ToArray());
                }
            }
            catch (Exception)
            {
                // Exception handling for other conversion errors not required here //
            }

            return null;
        }
    }
}
