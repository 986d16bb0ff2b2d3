/*
 * Parses SID strings into SecurityIdentifier values and tests them against well-known SID types,
 * treating text that cannot be parsed as simply not matching.
 */
using System;
using System.Security.Principal;

namespace Cyverex.ServiceManager.Audit.Extensions;

static class SddlExtension
{
    internal static bool TryGetSid(this string sddl, out SecurityIdentifier securityIdentifier)
    {
        securityIdentifier = null;

        try
        {
            // A null or empty string skips parsing. An ArgumentException from malformed text is
            // swallowed, so bad input yields false instead of an exception.
            if (!string.IsNullOrEmpty(sddl))
                securityIdentifier = new SecurityIdentifier(sddl);
        }
        catch (ArgumentException) { }

        return securityIdentifier != null;
    }

    internal static bool IsNullSid(this string sddlSid)
    {
        // The well-known check runs only after a successful parse, so an unparseable string counts
        // as not being the null SID.
        return sddlSid.TryGetSid(out var sid) && sid.IsWellKnown(WellKnownSidType.NullSid);
    }

    internal static bool IsLocalSystem(this string sddlSid)
    {
        return sddlSid.TryGetSid(out var sid) && sid.IsWellKnown(WellKnownSidType.LocalSystemSid);
    }

    internal static bool IsAnonymous(this string sddlSid)
    {
        return sddlSid.TryGetSid(out var sid) && sid.IsWellKnown(WellKnownSidType.AnonymousSid);
    }
}
