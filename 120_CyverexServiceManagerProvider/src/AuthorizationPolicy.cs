/*
 * Grants or denies a request in two stages: it first requires an authenticated initiator, then
 * asks each configured rule in turn. The first rule that allows access ends the check, and denial
 * is always signalled by throwing ForbiddenException rather than by returning false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Provider
{
    public class AuthorizationPolicy : IAuthorizationPolicy
    {
        private readonly List<IAuthorizationRule> _rules;
        public AuthorizationPolicy(IEnumerable<IAuthorizationRule> rules)
        {
            // The rules are copied into a private list, so their order and membership are fixed at
            // construction.
            _rules = new List<IAuthorizationRule>(rules);
        }

        public async Task<bool> CheckAccessAsync(HttpRequestData request, RequestContext requestContext)
        {
            if (requestContext.Initiator?.Identity == null || !requestContext.Initiator.Identity.IsAuthenticated)
                throw new ForbiddenException();

            foreach (IAuthorizationRule rule in _rules)
                if (await rule.IsAccessAllowedAsync(request, requestContext))
                    return true;
            throw new ForbiddenException(Errors.Forbidden_ForPrincipal, ExceptionSource.Internal);
        }
    }
}
