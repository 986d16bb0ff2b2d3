/*
 * Returns the value of the first claim whose type matches the name case-sensitively, or null when
 * nothing matches or the sequence is null.
 */
using System.Security.Claims;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.OAuth
{
    internal static class ClaimsExtensions
    {
        internal static string GetClaimValue(this IEnumerable<Claim> claims, string name)
        {
            return claims?.FirstOrDefault(p => string.Equals(p.Type, name))?.Value;
        }
    }
}
