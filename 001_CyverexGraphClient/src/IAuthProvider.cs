/*
 * Authenticates an HttpRequestMessage in place, asynchronously, and returns no value.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyverex.Graph.Client
{
    public interface IAuthProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }
}
