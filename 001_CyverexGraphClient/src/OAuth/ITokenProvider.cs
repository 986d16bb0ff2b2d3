/*
 * Asynchronously acquires an access token as an IAccessToken.
 */
using System.Threading.Tasks;

namespace Cyverex.Graph.Client.OAuth
{
    public interface ITokenProvider
    {
        Task<IAccessToken> AcquireAccessTokenAsync();
    }
}
