/*
 * Creates IHttpClientBuilder instances, either one that builds clients from a timeout and retry
 * count or one that wraps an existing HttpClient.
 */
namespace Cyverex.Graph.Client.Http
{
    using System;
    using System.Net.Http;

    public static class HttpClientBuilderFactory
    {
        public static IHttpClientBuilder GetDefault(TimeSpan timeout, int retryCount)
        {
            return new HttpClientBuilder(timeout, retryCount);
        }

        public static IHttpClientBuilder GetWrapper(HttpClient httpClient)
        {
            return new HttpClientBuilder(httpClient);
        }
    }
}
