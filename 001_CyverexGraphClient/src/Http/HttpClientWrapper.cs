/*
 * Pairs a native HttpClient with the OwnsClient flag that AuthProviderHttpClient checks before
 * disposing it.
 */
namespace Cyverex.Graph.Client.Http
{
    using System.Net.Http;

    internal sealed class HttpClientWrapper : IHttpClientWrapper
    {
        public HttpClient NativeClient { get; set; }

        public bool OwnsClient { get; set; }
    }
}
