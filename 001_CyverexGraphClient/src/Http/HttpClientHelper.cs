/*
 * Fetches a URL as a string through AuthProviderHttpClient, and turns a raw HttpResponseMessage
 * into the library's HttpResponse. One GetStringAsync overload uses the client builder alone; the
 * other adds a fixed bearer token through an inline AuthenticationProvider. Both build a GET
 * HttpNoContentRequest, send it with isSecure false, and throw InvalidOperationException for any
 * status but 200. BuildResponseAsync copies the status, request URI and headers, then reads the
 * body as bytes or as text depending on the caller's flag.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Cyverex.Graph.Client.OAuth;
using Cyverex.Graph.Client.Providers;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.Http
{
    public static class HttpClientHelper
    {
        public static async Task<string> GetStringAsync(Uri uri, IHttpClientBuilder clientBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, nameof(uri));

            var httpClient = new AuthProviderHttpClient(clientBuilder);
            var request = new HttpNoContentRequest {Method = HttpMethod.Get, BaseUri = uri};

            var response = await httpClient.SendAsync(request, false).ConfigureAwait(false);

            // Only status 200 counts as success; 201 or 204 also throw, with the status code
            // formatted into the message.
            if (response.HttpStatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException(string.Format(Strings.HttpRequestError, response.HttpStatusCode));


            return response?.Body;
        }

        /// <summary>
        /// Works like the overload above, but each request also gets an Authorization header of
        /// "Bearer " plus accessToken; an empty token passes the null check and is sent as it is.
        /// </summary>
        public static async Task<string> GetStringAsync(Uri uri, string accessToken, IHttpClientBuilder clientBuilder)
        {
            ExceptionHelper.CheckArgumentNotNull(uri, nameof(uri));
            ExceptionHelper.CheckArgumentNotNull(accessToken, nameof(accessToken));

            var httpClient =
                new AuthProviderHttpClient(
                    new AuthenticationProvider(r =>
                        {
                            r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                            return Task.FromResult(0);
                        }),
                    clientBuilder);

            var request = new HttpNoContentRequest {Method = HttpMethod.Get, BaseUri = uri};

            var response = await httpClient.SendAsync(request, false).ConfigureAwait(false);

            if (response.HttpStatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException(string.Format(Strings.HttpRequestError, response.HttpStatusCode));


            return response?.Body;
        }

        /// <summary>
        /// Copies only the response headers, not content headers such as Content-Type. Each value
        /// is added separately, so two Set-Cookie values a and b read back through
        /// NameValueCollection.Get as "a,b".
        /// </summary>
        internal static async Task<HttpResponse> BuildResponseAsync(HttpResponseMessage responseMessage,
            bool hasBinaryStreamResponse)
        {
            var result = new HttpResponse
            {
                HttpStatusCode = responseMessage.StatusCode,
                RequestUri = responseMessage.RequestMessage.RequestUri
            };

            if (responseMessage.Headers != null)
                foreach (var header in responseMessage.Headers)
                foreach (var value in header.Value)
                    result.Headers.Add(header.Key, value);

            if (hasBinaryStreamResponse)
            {
                result.BinaryBody = await responseMessage.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                result.IsBinaryStream = true;
            }
            else
            {
                result.Body = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            return result;
        }
    }
}
