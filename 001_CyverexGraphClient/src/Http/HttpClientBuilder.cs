
/*
 * Produces the HTTP client wrapper the library sends requests through. It either builds a new
 * client with the configured timeout, a JSON Accept header and layered retry handlers, or wraps a
 * client passed in by the caller. Which path GetClient takes depends on which constructor set the
 * fields.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Cyverex.Graph.Client.Http
{
    internal sealed class HttpClientBuilder : IHttpClientBuilder
    {
        private readonly TimeSpan _timeout;
        private readonly HttpClient _httpClient;
        private readonly int _retryCount;

        internal HttpClientBuilder(TimeSpan timeout, int retryCount)
        {
            _timeout = timeout;
            _retryCount = retryCount;
        }

        /// <summary>
        /// Timeout and retry count stay unset here, since GetClient only reads them when no client
        /// was given.
        /// </summary>
        internal HttpClientBuilder(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public IHttpClientWrapper GetClient()
        {
            if (_httpClient is null)
            {
                var httpClient = new HttpClient(GetHandler())
                {
                    Timeout = _timeout
                };

                // Accept is cleared first so that JSON is the only media type the new client asks
                // for by default.
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                return new HttpClientWrapper
                {
                    NativeClient = httpClient,
                    OwnsClient = false
                };
            }
            else
            {
                return new HttpClientWrapper
                {
                    NativeClient = _httpClient,
                    OwnsClient = true
                };
            }
        }

        private HttpMessageHandler GetHandler()
        {
            // Handlers nest from the outside in. A request passes through BatchRetryHandler, then
            // HttpRequestRetryHandler with the retry count, then the decompressing
            // HttpClientHandler that sends it.
            return new BatchRetryHandler(
                new HttpRequestRetryHandler(
                    new HttpClientHandler()
                    {
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    }, _retryCount));
        }
    }
}
