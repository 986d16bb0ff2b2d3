/*
 * Decides asynchronously whether an HTTP request, together with its request context, may proceed.
 */
using Cyverex.ServiceManager.Service.Contracts;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IAuthorizationPolicy
    {
        Task<bool> CheckAccessAsync(HttpRequestData request, RequestContext requestContext);
    }
}
