/*
 * A WCF authorization policy that contributes no claims. Evaluate returns true at once, telling
 * the pipeline it needs no further calls, while Issuer reports the system claim set and Id returns
 * a GUID fixed per instance.
 */
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManager.AccessCheck
{
    class SessionAuthorizationPolicy : IAuthorizationPolicy
    {
        private PSSessionModule _sessionModule;
        string id = System.Guid.NewGuid().ToString();

        public SessionAuthorizationPolicy(PSSessionModule sessionModule)
        {
            this._sessionModule = sessionModule;
        }

        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            return true;
        }

        public ClaimSet Issuer
        {
            get { return ClaimSet.System; }
        }

        public string Id
        {
            get { return id; }
        }
    }
}
