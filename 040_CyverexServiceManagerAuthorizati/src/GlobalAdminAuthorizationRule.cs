/*
 * Grants access exactly when the request context marks the caller as a global administrator,
 * ignoring the HTTP request itself, and returns an already completed task.
 */
namespace Cyverex.ServiceManager.Authorization
{
    using Cyverex.ServiceManager.Provider.Contracts;
    using Cyverex.ServiceManager.Service.Contracts;
    using System.Threading.Tasks;

    public class GlobalAdminAuthorizationRule : IAuthorizationRule
    {
        public Task<bool> IsAccessAllowedAsync(HttpRequestData request, RequestContext requestContext)
        {
            return Task.FromResult(requestContext.IsGlobalAdmin);
        }
    }
}
