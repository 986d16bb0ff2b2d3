/*
 * Sends one HttpRequest through a client taken from an IHttpClientBuilder and turns the reply into
 * an HttpResponse. SendAsync copies the method, URL and headers into a new HttpRequestMessage,
 * adds request-id headers, lets the optional IAuthProvider authenticate it, and attaches the
 * content. It then logs the request, sends it, builds and logs the response, and disposes the
 * native client afterwards when OwnsClient is false.
 */
namespace Cyverex.Graph.Client.Http
{
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    using Cyverex.Graph.Client.Extensions;
    using Cyverex.Graph.Client.Utils;
    using Cyverex.Graph.Common;

    public sealed class AuthProviderHttpClient : IHttpClient
    {
        /// <summary>
        /// Leaves AuthenticationProvider null, so SendAsync sends requests without authenticating
        /// them.
        /// </summary>
        internal AuthProviderHttpClient(IHttpClientBuilder clientBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(clientBuilder, nameof(clientBuilder));
            this.ClientBuilder = clientBuilder;
        }

        public AuthProviderHttpClient(IAuthProvider authenticationProvider, IHttpClientBuilder clientBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(authenticationProvider, nameof(authenticationProvider));
            ExceptionHelper.CheckArgumentNotNull(clientBuilder, nameof(clientBuilder));

            this.AuthenticationProvider = authenticationProvider;
            this.ClientBuilder = clientBuilder;
        }

        public IAuthProvider AuthenticationProvider { get; private set; }

        public IHttpClientBuilder ClientBuilder { get; private set; }

        public async Task<HttpResponse> SendAsync(HttpRequest request, bool isSecure = false, bool hasBinaryStreamResponse = false)
        {
            ExceptionHelper.CheckArgumentNotNull(request, nameof(request));

            // A client is fetched on every call, and the finally block decides whether it is
            // disposed.
            var httpClient = this.ClientBuilder.GetClient();

            try
            {
                using (var requestMessage = new HttpRequestMessage())
                {
                    requestMessage.Method = request.Method;
                    requestMessage.RequestUri = request.FullUrl;

                    string lowerUrl = request.FullUrl.ToString();
                    // Matching ignores case and uses the whole URL string, query included:
                    // ".../users/$count" and ".../photo/$value/x" match, but ".../$metadata?a=b"
                    // does not, because it no longer ends with "/$metadata".
                    if (httpClient.OwnsClient == false &&
                        (lowerUrl?.EndsWith("/$count", System.StringComparison.OrdinalIgnoreCase) == true ||
                        lowerUrl?.IndexOf("/$value", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        lowerUrl?.EndsWith("/$metadata", System.StringComparison.OrdinalIgnoreCase) == true))
                    {
                        // Only a client built for this request carries the builder's JSON Accept, and
                        // only it is cleared; a client supplied by the caller is left as it is.
                        httpClient.NativeClient.DefaultRequestHeaders.Accept.Clear();
                    }

                    requestMessage.Headers.Clear();
                    requestMessage.Headers.AddHeaders(request.Headers);
                    requestMessage.AddRequestIdHeaders();

                    // Runs after the headers are copied, so the provider sees the final header
                    // set, and before content is attached, so the request it sees has no body.
                    if (this.AuthenticationProvider != null)
                    {
                        await this.AuthenticationProvider.AuthenticateRequestAsync(requestMessage).ConfigureAwait(false);
                    }

                    var content = request.GetRequestContent();
                    
                    if (content != null)
                    {
                        requestMessage.Content = content;
                        // The MediaTypeHeaderValue constructor takes a bare media type such as
                        // "application/json" and throws a FormatException on a value with
                        // parameters like "application/json; charset=utf-8".
                        if (request.ContentType != null)
                        {
                            requestMessage.Content.Headers.ContentType =
                                new MediaTypeHeaderValue(request.ContentType);
                        }
                    }

                    await LogHelper.DumpRequestAsync(requestMessage, isSecure).ConfigureAwait(false);
                    using (var responseMessage =
                        await httpClient.NativeClient.SendAsync(requestMessage).ConfigureAwait(false))
                    {
                        // The response is built before it is logged and before the using block
                        // disposes the message.
                        var response = await HttpClientHelper.BuildResponseAsync(responseMessage, hasBinaryStreamResponse).ConfigureAwait(false);

                        await LogHelper.DumpResponseAsync(responseMessage, isSecure).ConfigureAwait(false);
                        return response;
                    }
                }
            }
            finally
            {
                // Uses the same condition as the Accept clearing, so a client whose default
                // headers were changed here is disposed after this call. Any exception from
                // Dispose is swallowed so it cannot replace the result or an earlier exception.
                if (httpClient?.OwnsClient == false)
                {
                    try
                    {
                        httpClient.NativeClient?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
