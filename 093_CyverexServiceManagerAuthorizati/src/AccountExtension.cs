/*
 * Reads an account id and a name from a principal, returning null unless the principal's identity
 * is a ClaimsIdentity.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Security.Claims;

namespace Cyverex.ServiceManager.Authorization.Contracts;

public static class AccountExtension
{

    [return: NotNullIfNotNull(nameof(principal))]
    public static string? GetAccountId(this IPrincipal principal)
    {
        // Must be ClaimsIdentity
        if (principal.Identity is not ClaimsIdentity identity)
            return null;

        // Prefers the NameIdentifier claim and falls back to the "sub" claim, returning null when
        // neither is present.
        var claim = identity.FindFirst(ClaimTypes.NameIdentifier) ?? identity.FindFirst("sub");
        if (claim == null)
            return null;

        return claim.Value;
    }

    [return: NotNullIfNotNull(nameof(principal))]
    public static string? GetPrincipalName(this IPrincipal principal)
    {
        return (principal.Identity as ClaimsIdentity)?.Name;
    }
}
