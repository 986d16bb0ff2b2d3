/*
 * Declares an awaitable callback that receives an outgoing HTTP request to act on.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.Providers
{
    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);
}
