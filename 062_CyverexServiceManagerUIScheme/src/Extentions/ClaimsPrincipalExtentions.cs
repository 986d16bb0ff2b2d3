using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Cyverex.ServiceManager.UIScheme.Extentions
{
    public static class ClaimsPrincipalExtentions
    {
        /// <summary>
        /// Claims whose type is the short name itself or a long claim type URI ending in "/" and
        /// the short name.
        /// </summary>
        public static IEnumerable<Claim> GetClaimsByShortTypeName(this ClaimsPrincipal principal, string shortTypeName)
        {
            return principal?.Claims.Where(c => c.Type == shortTypeName || c.Type.EndsWith("/" + shortTypeName));
        }
    }
}
