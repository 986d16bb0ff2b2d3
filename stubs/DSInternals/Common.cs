// Stand-in for DSInternals.Common (not served by any registry here): the hex, argument and NTSTATUS checks, the
// distinguished name and the functional levels that the forest-recovery agent calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using DSInternals.Common.Interop;

namespace DSInternals.Common
{
    public static class ByteArrayExtensions
    {
        /// <summary>The bytes as hexadecimal text, two digits a byte, upper case when caps is set.</summary>
        public static string ToHex(this byte[] bytes, bool caps = false)
        {
            if (bytes == null)
            {
                return null;
            }
            var hex = Convert.ToHexString(bytes);
            return caps ? hex : hex.ToLowerInvariant();
        }
    }

    public static class Validator
    {
        /// <summary>Throws a Win32Exception carrying the status unless it is Success.</summary>
        public static void AssertSuccess(NtStatus status)
        {
            if (status != NtStatus.Success)
            {
                throw new Win32Exception(unchecked((int)status), $"NTSTATUS 0x{(uint)status:X8}");
            }
        }

        public static void AssertNotNull(object value, string paramName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }
    }
}

namespace DSInternals.Common.Interop
{
    /// <summary>The NTSTATUS codes the LSA calls return.</summary>
    public enum NtStatus : uint
    {
        Success = 0x00000000,
        AccessDenied = 0xC0000022,
        InvalidParameter = 0xC000000D,
        ObjectNameNotFound = 0xC0000034,
        NoSuchDomain = 0xC00000DF,
        RpcServerUnavailable = 0xC0020017
    }
}

namespace DSInternals.Common.Data
{
    /// <summary>The domain and forest functional levels, by their msDS-Behavior-Version numbers.</summary>
    public enum FunctionalLevel : int
    {
        Win2000 = 0,
        Win2003Mixed = 1,
        Win2003 = 2,
        Win2008 = 3,
        Win2008R2 = 4,
        Win2012 = 5,
        Win2012R2 = 6,
        Win2016 = 7
    }

    /// <summary>An LDAP distinguished name such as CN=NTDS Settings,CN=DC1,...: its components, parsed on creation.</summary>
    public sealed class DistinguishedName
    {
        private readonly List<KeyValuePair<string, string>> components = new List<KeyValuePair<string, string>>();

        public DistinguishedName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            foreach (var rdn in Split(name, ','))
            {
                var parts = Split(rdn, '=').ToArray();
                if (parts.Length != 2 || parts[0].Trim().Length == 0)
                {
                    throw new FormatException($"'{name}' is not a distinguished name.");
                }
                components.Add(new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim()));
            }
        }

        public IReadOnlyList<KeyValuePair<string, string>> Components => components;

        public override string ToString()
        {
            return string.Join(",", components.Select(c => c.Key + "=" + c.Value));
        }

        public override bool Equals(object obj)
        {
            return obj is DistinguishedName other && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
        }

        // splits on the separator, keeping backslash-escaped characters inside a part
        private static IEnumerable<string> Split(string value, char separator)
        {
            var current = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    current.Append(value[i]).Append(value[++i]);
                }
                else if (value[i] == separator)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                else
                {
                    current.Append(value[i]);
                }
            }
            yield return current.ToString();
        }
    }
}

namespace DSInternals.Common
{
    public static class SecurityIdentifierExtensions
    {
        /// <summary>The SID in its binary form.</summary>
        public static byte[] GetBinaryForm(this System.Security.Principal.SecurityIdentifier sid)
        {
            var binaryForm = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binaryForm, 0);
            return binaryForm;
        }
    }
}
