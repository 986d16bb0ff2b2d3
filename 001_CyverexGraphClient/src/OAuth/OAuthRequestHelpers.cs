/*
 * Sends OAuth requests through the program's IHttpClient and turns the responses into typed
 * results or OAuthProtocolException. The token call POSTs a form to the request's Authority and
 * deserializes the JSON reply. The authorize call sends a GET and expects a 302 redirect whose
 * Location query holds either a code or an error. Both calls copy headers and query items from the
 * OAuthRequest into a new HTTP request; the token call also copies the body fields. The
 * OAuthRequest is only read. Errors found in the authorize redirect are mapped to protocol error
 * codes by GetOAuthExceptionByCode.
 */
using System.Threading.Tasks;
using System.Net.Http;
using System;
using System.Net;
using System.Web;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.Utils;
using HttpResponse = Cyverex.Graph.Client.Http.HttpResponse;

namespace Cyverex.Graph.Client.OAuth
{
    internal static class OAuthRequestHelpers
    {
        /// <summary>
        /// Executes a request to the token endpoint.
        /// </summary>
        /// <param name="request">The <see cref="OAuthRequest"/>.</param>
        /// <param name="client">The <see cref="IHttpClient"/>.</param>
        /// <returns>The <see cref="Task"/> for managing the asynchronous operation.</returns>
        internal static async Task<OAuthTokenResponse> ExecuteTokenRequestAsync(
            OAuthRequest request,
            IHttpClient client)
        {
            var httpRequest = new HttpFormContentRequest
            {
                Method = HttpMethod.Post,
                BaseUri = request.Authority
            };

            foreach (var header in request.Headers)
            {
                httpRequest.Headers.Add(header.Key, header.Value);
            }
            foreach (var part in request.Body)
            {
                httpRequest.Body.Add(part.Key, part.Value);
            }
            foreach (var item in request.Query)
            {
                httpRequest.Query.Add(item.Key, item.Value);
            }

            var response = await client.SendAsync(httpRequest, true, false).ConfigureAwait(false);
            // The body is deserialized before the status check so that an error reply can supply
            // its error and error_description. tokenResponse may be null, which is why the fields
            // are read with null-conditionals and the code falls back to unknown_error.
            var tokenResponse = JsonUtils.Deserialize<OAuthTokenResponse>(response.Body);
            // Only 200 OK is accepted. For example, a 400 with body
            // {"error":"invalid_grant","error_description":"expired"} throws with code
            // invalid_grant, and the message contains both the status and "expired".
            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new OAuthProtocolException(
                    tokenResponse?.Error ?? "unknown_error",
                    string.Format(Strings.UnexpectedTokenResponse, response.HttpStatusCode, tokenResponse?.ErrorDescription));
            }

            return tokenResponse;
        }

        /// <summary>
        /// Executes a request to the authorize endpoint.
        /// </summary>
        /// <param name="request">The <see cref="OAuthRequest"/>.</param>
        /// <param name="client">The <see cref="IHttpClient"/>.</param>
        /// <returns>The <see cref="Task{OAuthAuthorizeResponse}"/> for managing the asynchronous operation.</returns>
        internal static async Task<OAuthAuthorizeResponse> ExecuteAuthorizeRequestAsync(
            OAuthRequest request,
            IHttpClient client)
        {
            var httpRequest = new HttpNoContentRequest
            {
                Method = HttpMethod.Get,
                BaseUri = request.Authority
            };

            foreach (var header in request.Headers)
            {
                httpRequest.Headers.Add(header.Key, header.Value);
            }
            foreach (var item in request.Query)
            {
                httpRequest.Query.Add(item.Key, item.Value);
            }

            HttpResponse response = await client.SendAsync(httpRequest, true, false).ConfigureAwait(false);
            // Success here means a 302 Found with a non-blank Location header. A 200 reply, or a
            // redirect without a Location, becomes unknown_error with the status code in the
            // message.
            if (response.HttpStatusCode != HttpStatusCode.Found || string.IsNullOrWhiteSpace(response.Headers["Location"]))
            {
                throw new OAuthProtocolException(
                    "unknown_error",
                    string.Format(Strings.UnexpectedAuthorizeResponse, response.HttpStatusCode));
            }

            return ParseAuthorizeResponse(response);
        }

        private static OAuthAuthorizeResponse ParseAuthorizeResponse(HttpResponse response)
        {
            try
            {
                // new Uri needs an absolute Location. A relative one throws UriFormatException,
                // which the general catch below wraps as unknown_error.
                Uri locationUri = new Uri(response.Headers["Location"]);
                var values = HttpUtility.ParseQueryString(locationUri.Query);
                var code = values["error"];
                var description = values["error_description"];
                // Either field alone counts as an error. For example, ?error_description=denied
                // with no error parameter gives a null code, which GetOAuthExceptionByCode maps to
                // unknown_error with message "denied".
                if (!string.IsNullOrEmpty(description) || !string.IsNullOrEmpty(code))
                {
                    throw GetOAuthExceptionByCode(code, description, response.HttpStatusCode);
                }

                var authorizationCode = values["code"];
                if (string.IsNullOrWhiteSpace(authorizationCode))
                {
                    throw new OAuthProtocolException(
                        "unknown_error",
                        string.Format(Strings.UnexpectedAuthorizeResponse, response.HttpStatusCode));
                }

                return new OAuthAuthorizeResponse
                {
                    Code = authorizationCode,
                };
            }
            catch (OAuthProtocolException)
            {
                // Protocol exceptions thrown inside the try are rethrown unchanged, so the general
                // handler below does not wrap them a second time.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, such as bad URI syntax, is logged first and then wrapped with
                // the original as the inner exception.
                Log.TraceError("Failed: {0}", exception);
                throw new OAuthProtocolException(
                    "unknown_error",
                    string.Format(Strings.UnexpectedAuthorizeResponse, response.HttpStatusCode),
                    exception);
            }
        }

        /// <summary>
        /// The message uses the server's description when one is present, and otherwise the generic
        /// authorize text with the status. invalid_request and unauthorized_client keep their
        /// codes, and unsupported_response_type is reported as unsupported_grant_type. A null code
        /// and any other code, such as access_denied, become unknown_error.
        /// </summary>
        private static OAuthProtocolException GetOAuthExceptionByCode(string code, string description, HttpStatusCode status)
        {
            string message = string.IsNullOrEmpty(description)
                ? string.Format(Strings.UnexpectedAuthorizeResponse, status)
                : description;
            switch (code)
            {
                case null:
                    return new OAuthProtocolException("unknown_error", message);
                case "invalid_request":
                    return new OAuthProtocolException("invalid_request", message);
                case "unauthorized_client":
                    return new OAuthProtocolException("unauthorized_client", message);
                case "unsupported_response_type":
                    return new OAuthProtocolException("unsupported_grant_type", message);
                default:
                    return new OAuthProtocolException("unknown_error", message);
            }
        }
    }
}
