/*
 * Reads typed values out of a claim sequence by claim type, matching the type name without regard
 * to case. The single-value readers take the first match, and the plural readers convert every
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace Cyverex.PolicyManager.Common.Security
{
    public static class ClaimsExtensions
    {
        /// <summary>
        /// Every value must be a valid SID string; one bad value throws, and no partial list is
        /// returned.
        /// </summary>
        public static IEnumerable<SecurityIdentifier>GetSidClaims(this IEnumerable<Claim> claims, string name)
        {
            var values = claims.GetStringClaims(name);
            if (values == null)
            {
                return Array.Empty<SecurityIdentifier>();
            }

            var results = new List<SecurityIdentifier>();
            foreach (string value in values)
            {
                results.Add(new SecurityIdentifier(value));
            }

            return results;
        }

        public static SecurityIdentifier GetSidClaim(this IEnumerable<Claim> claims, string name)
        {
            // No matching claim gives null; a match that is not a valid SID string throws.
            string value = claims.GetStringClaims(name).FirstOrDefault();
            if (value != null)
            {
                return new SecurityIdentifier(value);
            }

            return null;
        }

        public static IEnumerable<Guid> GetGuidClaims(this IEnumerable<Claim> claims, string name)
        {
            var values = claims.GetStringClaims(name);
            if (values == null)
            {
                return Array.Empty<Guid>();
            }

            var results = new List<Guid>();
            foreach (string value in values)
            {
                results.Add(Guid.Parse(value));
            }

            return results;
        }

        /// <summary>
        /// A missing claim yields Guid.Empty, while a present but malformed value throws
        /// FormatException.
        /// </summary>
        public static Guid GetGuidClaim(this IEnumerable<Claim> claims, string name)
        {
            string value = claims.GetStringClaims(name).FirstOrDefault();
            if (value != null)
            {
                return Guid.Parse(value);
            }

            return Guid.Empty;
        }

        /// <summary>
        /// The filter is lazy and runs again each time the result is enumerated. The result is
        /// never null, only empty when nothing matches.
        /// </summary>
        public static IEnumerable<string> GetStringClaims(this IEnumerable<Claim> claims, string name)
            => claims
                .Where(c => string.Equals(c.Type, name, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Value);

        public static string GetStringClaim(this IEnumerable<Claim> claims, string name)
            => claims
                .Where(c => string.Equals(c.Type, name, StringComparison.OrdinalIgnoreCase))
                ?.Select(c => c.Value)?.FirstOrDefault();


        public static bool GetBoolClaim(this IEnumerable<Claim> claims, string name)
        {
            var claim = claims
                .Where(c => string.Equals(c.Type, name, StringComparison.OrdinalIgnoreCase))
                ?.Select(c => c.Value)?.FirstOrDefault();
                
            // A missing or blank value gives false. Otherwise bool.Parse accepts only "true" or
            // "false" in any letter case and throws on anything else, such as "1" or "yes".
            return !string.IsNullOrWhiteSpace(claim) && bool.Parse(claim);
        }
    }
}
