/*
 * Supplies a wrapper that exposes an HttpClient together with the OwnsClient flag reported for it.
 */
using System.Net.Http;

namespace Cyverex.Graph.Client.Http
{
    public interface IHttpClientBuilder
    {
        IHttpClientWrapper GetClient();
    }

    public interface IHttpClientWrapper
    {
        HttpClient NativeClient { get; }

        bool OwnsClient { get; }
    }
}
