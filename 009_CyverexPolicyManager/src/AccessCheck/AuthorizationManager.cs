/*
 * Decides whether an incoming WCF call may run, using its SOAP action and the claims in claim sets
 * issued by ClaimSet.System. CheckAccessCore allows a call with no request context. It then allows
 * a fixed list of exempt actions, then callers holding an Administrator claim, then callers with a
 * WebAdministrator or unAuthOps claim whose string resource equals the action, and then actions in
 * AuthorizationPolicy.AllowedSSWebOperation. Every other call is logged and refused. Along the way
 * it sets the static RuleManager.IgnoreAccessCheckToDo flag.
 */
using System;
using System.IdentityModel.Claims;
using System.ServiceModel;

namespace Cyverex.PolicyManager.AccessCheck {
    internal class AuthorizationManager : ServiceAuthorizationManager {
        /// <summary>
        /// This field is only tested for null; when it is set, each check starts by clearing the
        /// static IgnoreAccessCheckToDo flag.
        /// </summary>
        private RuleManager _ruleManager;

        public AuthorizationManager(RuleManager ruleMnager) {
            _ruleManager = ruleMnager;
        }

        /// <summary>
        /// The order of the checks matters. Exempt actions are allowed before any claim is read, so
        /// they pass even for callers with no claims at all.
        /// </summary>
        protected override bool CheckAccessCore(OperationContext operationContext) {
            PolicyManagerWindowsService.GetLog().Trace("CheckAccessCore>>");
            // Without a request context there is no request message to read an action from, so
            // such a call is allowed before any other check.
            if (operationContext.RequestContext == null) {
                return true;
            }

            var action = operationContext.RequestContext.RequestMessage.Headers.Action;

            // The flag is static, so it is reset here on each checked call and turned on again
            // only by the exempt branch below. When no rule manager was given, it keeps whatever
            // value it last had.
            if (_ruleManager != null) {
                RuleManager.IgnoreAccessCheckToDo = false;
            }

            // These actions bypass every claim check, and setting the flag records that the call
            // took this exempt path.
            if (action == "http://Cyverex.PolicyManager/IReplication/GetServerInfo" || action == "http://Cyverex.PolicyManager/IServiceInfo/GetModulesInfo" || action == "http://Cyverex.PolicyManager/IRunHistoryManager/GetReportXSLT" ||

                action == "http://Cyverex.PolicyManager/ISessionCallbackControl/Notify" || action == "http://Cyverex.PolicyManager/ISessionCallbackControl/GetAdCache" || action == "http://Cyverex.PolicyManager/ISessionCallbackControl/UpdateAdCache" ||
                action == "http://Cyverex.PolicyManager/ISessionCallbackControl/GetSSCache" || action == "http://Cyverex.PolicyManager/ISessionCallbackControl/UpdateSSCache" || action == "http://Cyverex.PolicyManager/ISessionCallbackControl/GetAdCacheUsn" ||

                action == "http://Cyverex.PolicyManager/ISessionCallbackControl/NextRuleRun" || action == "http://Cyverex.PolicyManager/ISessionCallbackControl/ValidateRgMembership" ||

                action == "http://Cyverex.PolicyManager/ISettingsManager/IsFirstRun") {
                RuleManager.IgnoreAccessCheckToDo = true;
                return true;
            }

            foreach (var cs in operationContext.ServiceSecurityContext.AuthorizationContext.ClaimSets) {
                if (!cs.Issuer.Equals(ClaimSet.System)) {
                    continue;
                }

                // A single Administrator claim grants every action, whatever its resource.
                foreach (var administratorClaim in cs.FindClaims("urn:claimType-cyverex-com:PolicyManager:Administrator", Rights.PossessProperty)) {
                    PolicyManagerWindowsService.GetLog().Trace("CheckAccessCore - AuthorizationPolicy.administratorClaim - TRUE");
                    return true;
                }

                // Web-administrator claims grant only the one action named by a string resource. A
                // claim with a non-string resource, or one naming another action, is passed over.
                foreach (var administratorClaim in cs.FindClaims("urn:claimType-cyverex-com:PolicyManager:WebAdministrator", Rights.PossessProperty)) {
                    PolicyManagerWindowsService.GetLog().Trace("CheckAccessCore - AuthorizationPolicy.webadministratorClaim - TRUE");
                    if (administratorClaim.Resource is string && action == administratorClaim.Resource.ToString()) return true;
                }

                // This uses the same exact, case-sensitive action match as above, applied to
                // unAuthOps claims.
                foreach (var userUnauthorizedOperationClaim in cs.FindClaims("urn:claimType-cyverex-com:PolicyManager:unAuthOps", Rights.PossessProperty)) {
                    PolicyManagerWindowsService.GetLog().Trace("CheckAccessCore - AuthorizationPolicy.allowedUnauthorizedOperations - TRUE");
                    if (userUnauthorizedOperationClaim.Resource is string && action == userUnauthorizedOperationClaim.Resource.ToString()) return true;
                }
            }

            // This is checked only after all claim sets, so a self-service action is allowed even
            // for a caller with no matching claim.
            if (Array.Exists(AuthorizationPolicy.AllowedSSWebOperation, a => a == action)) {
                PolicyManagerWindowsService.GetLog().Warn("{Self Service Access Check}");
                return true;
            }

            // On the denied path, the caller's SID is logged when the Windows identity has one;
            // otherwise an error is logged. The call is then refused.
            if (operationContext.ServiceSecurityContext.WindowsIdentity.User != null) {
                PolicyManagerWindowsService.GetLog().Warn($"Identity [{operationContext.ServiceSecurityContext.WindowsIdentity.User.Value}] has not rights to access action [{action}]");
            } else {
                PolicyManagerWindowsService.GetLog().Error($"operationContext.ServiceSecurityContext.WindowsIdentity.User == null");
            }

            return false;
        }
    }

    internal class SessionAuthorizationManager : ServiceAuthorizationManager {
        private PSSessionModule _sessionModule;

        public SessionAuthorizationManager(PSSessionModule sessionModule) {
            _sessionModule = sessionModule;
        }

        protected override bool CheckAccessCore(OperationContext operationContext) {
            return true;
        }
    }
}
