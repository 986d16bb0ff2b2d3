/*
 * Sends one HttpRequest with network credentials set on the handler instead of a token provider,
 * building a new HttpClient for every call. Each call stacks a decompressing HttpClientHandler
 * under an HttpRequestRetryHandler and wraps them in an HttpClient that defaults Accept to
 * application/json and applies the optional timeout. SendAsync then copies the request in, logs,
 * sends and converts the reply through HttpClientHelper. Disposing the HttpClient at the end of
 * the call also disposes both handlers, so no connection state is kept between calls.
 */
namespace Cyverex.Graph.Client.Http
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    using Cyverex.Graph.Client.Extensions;
    using Cyverex.Graph.Client.Utils;
    using Cyverex.Graph.Common;

    public sealed class ClientCredentialsHttpClient : IHttpClient
    {
        /// <summary>
        /// Passed to HttpRequestRetryHandler as the total number of send attempts.
        /// </summary>
        private readonly int retryCount;

        /// <summary>
        /// Null keeps the HttpClient's own default timeout.
        /// </summary>
        private readonly TimeSpan? timeout;

        /// <summary>
        /// Uses the process's default credentials; Credentials stays null.
        /// </summary>
        public ClientCredentialsHttpClient(int retryCount, TimeSpan? timeout = null)
        {
            this.UseDefaultCredentials = true;
            this.retryCount = retryCount;
            this.timeout = timeout;
        }

        /// <summary>
        /// Uses the given credentials; UseDefaultCredentials stays false.
        /// </summary>
        public ClientCredentialsHttpClient(ICredentials credentials, int retryCount, TimeSpan? timeout = null)
        {
            ExceptionHelper.CheckArgumentNotNull(credentials, nameof(credentials));
            this.Credentials = credentials;
            this.retryCount = retryCount;
            this.timeout = timeout;
        }

        public bool UseDefaultCredentials { get; private set; }

        public ICredentials Credentials { get; private set; }

        public async Task<HttpResponse> SendAsync(HttpRequest request, bool isSecure, bool hasBinaryStreamResponse = false)
        {
            ExceptionHelper.CheckArgumentNotNull(request, nameof(request));

            using (var httpclient = this.GetHttpClient(this.GetHandler()))
            {
                using (var requestMessage = new HttpRequestMessage())
                {
                    requestMessage.Method = request.Method;
                    requestMessage.RequestUri = request.FullUrl;

                    // String.Contains here is ordinal and case-sensitive, unlike the checks in
                    // AuthProviderHttpClient, and /$metadata is not included; the clearing affects
                    // only this call's own client.
                    if ((request.FullUrl.ToString()?.Contains("/$count") == true) || (request.FullUrl.ToString()?.Contains("/$value") == true))
                    {
                        // a default accept value of JSON is set in GetHttpClient and must be overriden
                        httpclient.DefaultRequestHeaders.Accept.Clear();
                    }

                    // Credentials on the handler are the only authentication, and headers come
                    // solely from request.Headers plus the request id headers.
                    requestMessage.Headers.Clear();
                    requestMessage.Headers.AddHeaders(request.Headers);
                    requestMessage.AddRequestIdHeaders();

                    var content = request.GetRequestContent();
                    if (content != null)
                    {
                        requestMessage.Content = content;
                        // The content type is applied only when there is a body.
                        if (request.ContentType != null)
                        {
                            requestMessage.Content.Headers.ContentType =
                                new MediaTypeHeaderValue(request.ContentType);
                        }
                    }

                    await LogHelper.DumpRequestAsync(requestMessage, isSecure).ConfigureAwait(false);
                    using (var responseMessage =
                        await httpclient.SendAsync(requestMessage).ConfigureAwait(false))
                    {
                        var response = await HttpClientHelper.BuildResponseAsync(responseMessage, hasBinaryStreamResponse).ConfigureAwait(false);

                        await LogHelper.DumpResponseAsync(responseMessage, isSecure).ConfigureAwait(false);
                        
                        return response;
                    }
                }
            }
        }

        private HttpMessageHandler GetHandler()
        {
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                UseDefaultCredentials = this.UseDefaultCredentials,
                Credentials = this.Credentials
            };

            // The retry handler sits outside the HttpClientHandler, so every attempt goes through
            // the same handler and credentials.
            return new HttpRequestRetryHandler(handler, this.retryCount);
        }

        private HttpClient GetHttpClient(HttpMessageHandler handler)
        {
            // Passing true makes the HttpClient dispose the handler chain along with itself.
            var httpClient = new HttpClient(handler, true);

            if (this.timeout.HasValue)
            {
                httpClient.Timeout = this.timeout.Value;
            }

            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return httpClient;
        }
    }
}
