/*
 * Claims principal that records which authentication type signed the user in and looks up its
 * identities by type string, casting each result to an admin identity class.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Cyverex.PolicyManager.Common.Security
{
    public sealed class AdminPrincipal : ClaimsPrincipal
    {
        /// <summary>
        /// The principal's authentication type is taken from the single identity it wraps.
        /// </summary>
        public AdminPrincipal(ClaimsIdentity identity)
            : this(identity.AuthenticationType, new[] {identity})
        {
        }

        public AdminPrincipal(string authenticationType, IEnumerable<ClaimsIdentity> identities)
            : base(identities)
        {
            AuthenticationType = authenticationType;
        }

        public string AuthenticationType { get; private set; }

        /// <summary>
        /// Null when no identity has the principal's own authentication type, or when the match is
        /// not an AdminIdentity.
        /// </summary>
        public AdminIdentity AdminIdentity => Identities?.FirstOrDefault(c => c.AuthenticationType == AuthenticationType) as AdminIdentity;

        public AdminIdentity GetIdentityByType(string authenticationType) => Identities?.FirstOrDefault(c => c.AuthenticationType == authenticationType) as AdminIdentity;

        /// <summary>
        /// Looks up the string form of IdentityType.Windows and gives null if that identity is
        /// missing or of another class.
        /// </summary>
        public WinIdentity GetWinIdentity() => GetIdentityByType(IdentityType.Windows.ToString()) as WinIdentity;

        public Ms365Identity GetMs365Identity() => GetIdentityByType(IdentityType.O365.ToString()) as Ms365Identity;

        public OktaIdentity GetOktaIdentity() => GetIdentityByType(IdentityType.Okta.ToString()) as OktaIdentity;
    }
}
