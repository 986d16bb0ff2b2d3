/*
 * Abstract claims identity base that adds a display name and an identifier for subclasses to
 * supply.
 */
using System.Collections.Generic;
using System.Security.Claims;

namespace Cyverex.PolicyManager.Common.Security
{
    public abstract class AdminIdentity : ClaimsIdentity
    {
        protected AdminIdentity(string authenticationType, IEnumerable<Claim> claims)
            : base(claims, authenticationType)
        {
        }

        public abstract string DisplayName { get; }

        public abstract string Id { get; }
    }
}
