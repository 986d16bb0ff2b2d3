using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions
{
    /// <summary>
    /// Extensions for security identifiers strings to/from binary forms.
    /// </summary>
    public static class SidExtension
    {
        /// <summary>
        /// Convert SDDL SID to URL encoded base64 format.
        /// </summary>
        /// <param name="sidSddl">Sddl form of Security Identifier</param>
        /// <returns>Url and base64 encoded sid.</returns>
        public static string SidToBase64(this string sidSddl)
            => Uri.EscapeDataString(Convert.ToBase64String(SidToArray(sidSddl)));

        /// <summary>
        /// Convert SDDL SID to binary SID format.
        /// </summary>
        /// <param name="sidSddl">Sddl form of Security Identifier</param>
        /// <returns>Binary object sid.</returns>
        public static byte[] SidToArray(this string sidSddl)
        {
            // Throws ArgumentException for text that is not a valid SDDL SID, and for a null
            // string; there is no null guard here.
            var sid = new SecurityIdentifier(sidSddl);
            // The buffer is sized from the parsed SID, so GetBinaryForm fills it exactly with no
            // trailing bytes.
            var sidBinary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBinary, 0);
            return sidBinary;
        }

        /// <summary>
        /// Convert object sid to SDDL SID format.
        /// </summary>
        /// <param name="sidBinary">Binary form of Security Identifier</param>
        /// <returns>Security identifier.</returns>
        public static string ToSddlSid(this byte[] sidBinary)
            => new SecurityIdentifier(sidBinary, 0).ToString();

        /// <summary>
        /// Get object SID a decoded object sid attribute.
        /// </summary>
        /// <param name="principal">the principal.</param>
        /// <returns>Security identifier or null.</returns>
        public static SecurityIdentifier? GetObjectSid(this GraphObject principal)
        {
            // A missing attribute gives null, but a malformed byte array makes the
            // SecurityIdentifier constructor throw.
            var data = principal.Get<byte[]>("objectSid");
            if (data == null)
                return null;
            return new SecurityIdentifier(data, 0);
        }

        /// <summary>
        /// Get list SIDs a decoded tokenGroups attribute.
        /// </summary>
        /// <param name="principal">the principal.</param>
        /// <returns>Security identifier or null.</returns>
        public static IEnumerable<SecurityIdentifier> GetTokenGroups(this GraphObject principal)
        {
            // A missing or differently typed attribute gives an empty result instead of an error;
            // the result is a materialized array, so a bad entry throws here rather than on later
            // enumeration.
            if (principal.Get("tokenGroups") is not IEnumerable<byte[]> data)
                return Array.Empty<SecurityIdentifier>();
            return data.Select(item => new SecurityIdentifier(item, 0)).ToArray();
        }

        /// <summary>
        /// Check if SID is builtin.
        /// </summary>
        /// <param name="sid">the sid</param>
        /// <returns>true if is builtin.</returns>
        public static bool IsBuiltin(this SecurityIdentifier? sid)
            => sid != null && sid.AccountDomainSid == null;

        /// <summary>
        /// Check if SID is builtin.
        /// </summary>
        /// <param name="sidSddl">the sid</param>
        /// <returns>true if is builtin.</returns>
        public static bool IsBuiltinSid(this string? sidSddl)
        {
            // Only null is handled; an empty or invalid string throws from the SecurityIdentifier
            // constructor.
            if (sidSddl == null)
                return false;
            var sid = new SecurityIdentifier(sidSddl);
            // A SID with no account domain part, such as a well-known one, counts as builtin.
            return sid.IsBuiltin();
        }
    }
}
