/*
 * Sends a library HttpRequest and returns an HttpResponse; isSecure has no default, so every
 * caller must choose it.
 */
using System.Threading.Tasks;
using Cyverex.Graph.Client.Http;

namespace Cyverex.Graph.Client
{
    public interface IHttpClient
    {
        Task<HttpResponse> SendAsync(HttpRequest request, bool isSecure, bool hasBinaryStreamResponse = false);
    }
}
