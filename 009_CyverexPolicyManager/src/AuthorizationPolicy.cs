/*
 * Adds an administrator claim to the evaluation context when the caller's Windows groups match
 * RoleManager's administrator role. The claim set is issued by ClaimSet.System, which is the
 * issuer AuthorizationManager looks for when it grants access. A state object kept for one
 * evaluation makes sure the claim set is added at most once, even if Evaluate is called again.
 */
using NLog;

namespace Cyverex.PolicyManager
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Claims;
    using System.IdentityModel.Policy;

    /// <summary>
    /// Represents custom claims base authorization policy.
    /// </summary>
    internal class AuthorizationPolicy : IAuthorizationPolicy
    {

        #region Private Fields

        /// <summary>
        ///   Identifies the role claim type.
        /// </summary>
        public const string administratorClaim = "urn:claimType-cyverex-com:PolicyManager:Administrator";

        /// <summary>
        /// Each policy instance gets its own random identifier, which Id returns.
        /// </summary>
        private string id = Guid.NewGuid().ToString();

        #endregion

        #region IAuthorizationPolicy Members

        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            PolicyManagerWindowsService.GetLog().Trace("Evaluate>>");
            // state is null on the first call.
            AuthState myState = null;
            // The framework hands the same state object back on later calls within one evaluation.
            // Creating it on the first call and storing it in the ref parameter lets the next call
            // see ClaimsAdded.
            if (state == null)
            {
                myState = new AuthState();
                state = myState;
            }
            else
                myState = (AuthState)state;
            // Add claims only once
            if (!myState.ClaimsAdded)
            {
                IList<Claim> claims = new List<Claim>();
                foreach (var cs in evaluationContext.ClaimSets)
                {
                    var wcs = cs as WindowsClaimSet;
                    if (wcs != null)
                    {
                        if (RoleManager.IsInAdminRole(wcs.WindowsIdentity.Groups))
                        {
                            claims.Add(new Claim(administratorClaim, null, Rights.PossessProperty));
                            PolicyManagerWindowsService.GetLog().Trace("Evaluate - Add administratorClaim");
                            // One administrator claim is sufficient, so scanning stops at the
                            // first Windows claim set that qualifies.
                            break;
                        }
                    }
                }
                // A claim set is added even when the list is empty, so a caller who is not an
                // administrator still gets a system-issued set, just without the administrator
                // claim.
                evaluationContext.AddClaimSet(this, new DefaultClaimSet(this.Issuer, claims));
                myState.ClaimsAdded = true;
                PolicyManagerWindowsService.GetLog().Trace("Evaluate<<");
            }
            // Returning true tells the framework that this policy needs no further Evaluate calls.
            return true;
        }

        public ClaimSet Issuer
        {
            get
            {
                return ClaimSet.System;
            }
        }

        public string Id
        {
            get
            {
                return this.id;
            }
        }

        #endregion

        #region Private Nested Classes

        private class AuthState
        {
            public bool ClaimsAdded;
        }

        #endregion
    }
}
