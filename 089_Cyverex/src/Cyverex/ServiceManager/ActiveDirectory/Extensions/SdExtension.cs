/*
 * Reads and writes a GraphObject's nTSecurityDescriptor attribute as a RawSecurityDescriptor and
 * edits audit entries in its system ACL. Callers fetch the descriptor, check, add or remove audit
 * ACEs on it, then store it again with SetSecurityDescriptor. An entry counts as covering a
 * requested ACE when qualifier and SID agree, flags agree or differ only by extra failure
 * auditing, and its mask holds every requested bit.
 */
using System.Security.AccessControl;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.ActiveDirectory.Extensions;

internal static class SdExtension
{
    internal static RawSecurityDescriptor? GetSecurityDescriptor(this GraphObject entity)
    {
        // Yields null when the entity is null or the attribute is not a byte array.
        if (entity?.Get("nTSecurityDescriptor") is not byte[] data)
            return null;
        return new RawSecurityDescriptor(data, 0);
    }

    internal static void SetSecurityDescriptor(this GraphObject entity, RawSecurityDescriptor sd)
    {
        var data = new byte[sd.BinaryLength];
        sd.GetBinaryForm(data, 0);
        entity.Set("nTSecurityDescriptor", data, false);
    }

    internal static bool IsAuditAceSet(this RawSecurityDescriptor sd, CommonAce ace)
    {
        return sd?.SystemAcl != null && sd.SystemAcl.OfType<CommonAce>().Any(a => a == ace || MatchAce(a, ace));
    }

    internal static void AddAuditAce(this RawSecurityDescriptor sd, CommonAce ace)
    {
        if (sd.SystemAcl == null)
        {
            sd.SystemAcl = new RawAcl(RawAcl.AclRevision, 1);
            // A new SACL is paired with the SystemAclPresent control flag.
            sd.SetFlags(sd.ControlFlags | ControlFlags.SystemAclPresent);
        }
        sd.SystemAcl.InsertAce(sd.SystemAcl.Count, ace);
    }

    internal static void RemoveAuditAce(this RawSecurityDescriptor sd, CommonAce ace)
    {
        // Removes the whole entry when this exact instance is present, or when no access bits remain.
        if (sd.SystemAcl == null)
            return;
        // The array keeps ACL order, so a found index can go straight to RemoveAce.
        var index = Array.IndexOf(sd.SystemAcl.OfType<GenericAce>().ToArray(), ace);
        if (index != -1)
        {
            sd.SystemAcl.RemoveAce(index);
        }
        else
        {
            var match = sd.SystemAcl.OfType<CommonAce>().FirstOrDefault(a => MatchAce(a, ace));
            if (match != null)
            {
                var matchIndex = 0;
                // Finds the match by reference; it came from this ACL, so the loop ends.
                while (!ReferenceEquals(sd.SystemAcl[matchIndex], match))
                    matchIndex++;
                // Example: match has success and failure flags with mask 0x30, ace has success
                // only with mask 0x10; a failure-only copy with 0x10 goes after match, and match
                // keeps 0x20.
                if (match.AceFlags != ace.AceFlags)
                {
                    // Keep failure auditing for the bits whose success auditing is removed.
                    var failed = (CommonAce)match.Copy();
                    failed.AceFlags = match.AceFlags & ~AceFlags.SuccessfulAccess;
                    failed.AccessMask = ace.AccessMask;
                    sd.SystemAcl.InsertAce(matchIndex + 1, failed);
                }
                match.AccessMask &= ~ace.AccessMask;
                if (match.AccessMask == 0)
                    sd.SystemAcl.RemoveAce(matchIndex);
            }
        }
    }

    private static bool MatchAce(CommonAce left, CommonAce right)
    {
        // Right-hand flags plus FailedAccess still match, which lets a success-only request hit a
        // combined entry.
        if ((left.AceFlags == right.AceFlags
             || (byte)left.AceFlags == ((byte)right.AceFlags | (byte)AceFlags.FailedAccess))
            && left.AceQualifier == right.AceQualifier
            && left.SecurityIdentifier == right.SecurityIdentifier)
            return (left.AccessMask & right.AccessMask) == right.AccessMask;
        return false;
    }
}
