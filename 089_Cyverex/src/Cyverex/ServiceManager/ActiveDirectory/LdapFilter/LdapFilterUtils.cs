/*
 * Builds parts of LDAP search filters. It escapes text values so that special filter characters
 * match literally, and renders byte arrays as hex in three forms: escaped lowercase, escaped
 * uppercase and bare. It also builds equality filters on objectGuid, distinguishedName and
 * objectSid. The SID and DN filters reuse the escapers below, while the GUID filter has its own
 * loop.
 */
using System;
using System.Text;

namespace Cyverex.ServiceManager.ActiveDirectory.LdapFilter;

static class LdapFilterUtils
{
    internal const string AllObjectsFilter = "(objectClass=*)";

    internal static string EscapeStringValue(string value)
    {
        if (value == null)
            return value;

        StringBuilder s = new StringBuilder(value);
        // Backslash must be replaced first, or the backslashes added by the later replacements
        // would be escaped again. Example: "a*(b" becomes "a\2a\28b". A null value comes back as
        // null.
        s.Replace("\\", @"\" + ((int)'\\').ToString("x2"));
        s.Replace("\0", @"\" + ((int)'\0').ToString("x2"));
        s.Replace("(", @"\" + ((int)'(').ToString("x2"));
        s.Replace(")", @"\" + ((int)')').ToString("x2"));
        s.Replace("*", @"\" + ((int)'*').ToString("x2"));
        return s.ToString();
    }

    internal static string EscapeBinaryValue(byte[] bytes)
    {
        // Each byte becomes a backslash and two lowercase hex digits, so the capacity is three
        // characters per byte. A null array throws when Length is read.
        StringBuilder s = new StringBuilder(bytes.Length * 3);
        for (int i = 0; i < bytes.Length; i++)
        {
            s.Append(@"\");
            s.Append(bytes[i].ToString("x2"));
        }
        return s.ToString();
    }

    internal static string GetGuidValue(Guid guid)
    {
        // Guid.ToByteArray stores the first three GUID fields little-endian, so the bytes do not
        // follow the textual GUID order. The output uses uppercase hex.
        return GetEscapedBinaryValue(guid.ToByteArray());
    }

    internal static string GetBinaryValue(byte[] bytes)
    {
        // Two hex digits per byte and no backslashes, so {0x0A, 0xFF} gives "0aff".
        StringBuilder s = new StringBuilder(bytes.Length * 2);
        for (int i = 0; i < bytes.Length; i++)
        {
            s.Append(bytes[i].ToString("x2"));
        }
        return s.ToString();
    }

    internal static string GetEscapedBinaryValue(byte[] bytes)
    {
        StringBuilder s = new StringBuilder(bytes.Length * 3);
        for (int i = 0; i < bytes.Length; i++)
        {
            s.Append(@"\");
            // Uppercase hex, so 0x0A becomes "\0A", where EscapeBinaryValue would give "\0a".
            s.Append(bytes[i].ToString("X2"));
        }
        return s.ToString();
    }

    internal static string GetObjectGuidFilter(Guid guid)
    {
        const string template = @"(objectGuid=";

        StringBuilder s = new StringBuilder(
            template.Length +
            3 * 16 + // 3 chars per byte * 16 bytes
            1 // ")"
        );

        var guidArr = guid.ToByteArray();
        s.Append(template);
        // Sixteen is the length of ToByteArray's result. The hex here is lowercase, unlike
        // GetGuidValue, which yields uppercase.
        for (int i = 0; i < 16; i++)
        {
            s.Append(@"\");
            s.Append(guidArr[i].ToString("x2"));
        }
        s.Append(")");
        return s.ToString();
    }

    internal static string GetObjectDnFilter(string dn)
    {
        const string template = @"(distinguishedName=";
        // Escaping keeps parentheses or asterisks in a DN from closing the filter early or acting
        // as wildcards.
        return template + LdapFilterUtils.EscapeStringValue(dn) + ")";
    }

    internal static string GetObjectSidFilter(byte[] sid)
    {
        const string template = @"(objectSid=";

        return template + LdapFilterUtils.GetEscapedBinaryValue(sid) + ")";
    }
}
