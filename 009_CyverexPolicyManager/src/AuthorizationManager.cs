/*
 * Decides for each incoming service call whether the caller may proceed. Access is granted only
 * when a system-issued claim set holds the administrator claim that AuthorizationPolicy adds
 * during evaluation, so that policy must run before this check. Denied callers are logged with
 * their SID and the requested action, or with an error when no Windows user is available.
 */
using System.ServiceModel;
using NLog;

namespace Cyverex.PolicyManager
{
    using System;
    using System.IdentityModel.Claims;
    using System.IdentityModel.Policy;
    using System.Security.Principal;
    using System.Diagnostics;

    internal class AuthorizationManager : ServiceAuthorizationManager
    {
        #region Protected Methods

        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            PolicyManagerWindowsService.GetLog().Trace("CheckAccessCore>>");
            // A null request context means there is no request message to inspect, and such calls
            // are allowed without any claim check.
            if (operationContext.RequestContext == null)
                return true;

            var action = operationContext.RequestContext.RequestMessage.Headers.Action;
            foreach (var cs in operationContext.ServiceSecurityContext.AuthorizationContext.ClaimSets)
            {
                if (cs.Issuer == ClaimSet.System)
                {
                    // One matching claim is enough, so the loop returns on its first element.
                    foreach (var cl in cs.FindClaims(AuthorizationPolicy.administratorClaim, Rights.PossessProperty))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("CheckAccessCore - FindClaims - TRUE");
                        return true;
                    }
                }
            }

            if (operationContext.ServiceSecurityContext.WindowsIdentity.User != null)
                PolicyManagerWindowsService.GetLog().Warn("Identity [{0}] has not rights to access action [{1}]", operationContext.ServiceSecurityContext.WindowsIdentity.User.Value, action);
            else
                PolicyManagerWindowsService.GetLog().Error("operationContext.ServiceSecurityContext.WindowsIdentity.User == null");

            return false;
        }
        #endregion
    }
}
