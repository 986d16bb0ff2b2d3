/*
 * Answers asynchronously whether access is allowed for an HTTP request within its request context.
 */
using Cyverex.ServiceManager.Service.Contracts;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IAuthorizationRule
    {
        Task<bool> IsAccessAllowedAsync(HttpRequestData request, RequestContext requestContext);
    }
}
