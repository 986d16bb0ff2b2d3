/*
 * Converts admin identities to and from a plain JSON-shaped form, maps a Windows identity's SID
 * claims into a Windows admin identity, and reads when a Ping sign-in expires. ToJsonIdentity and
 * ToAdminIdentity work as a pair: each claim's type, value, value type, both issuers and
 * properties are copied both ways. The stored Type string decides which identity class is rebuilt.
 * The methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace Cyverex.PolicyManager.Common.Security
{
    public static class IdentityExtensions
    {
        public static JsonIdentity ToJsonIdentity(this AdminIdentity adminIdentity)
        {
            // Unlike ToWinIdentity, a null argument throws here instead of yielding null.
            if (adminIdentity == null)
            {
                throw new ArgumentNullException(nameof(adminIdentity));
            }

            var jsonIdentity = new JsonIdentity
            {
                Type = adminIdentity.AuthenticationType,
                Claims = adminIdentity.Claims?.Select(c =>
                {
                    var jsonClaim = new JsonClaim
                    {
                        Issuer = c.Issuer,
                        OriginalIssuer = c.OriginalIssuer,
                        Type = c.Type,
                        Value = c.Value,
                        ValueType = c.ValueType
                    };

                    // Properties is left unset, and so null, when a claim has no properties.
                    if (c.Properties?.Count > 0)
                    {
                        jsonClaim.Properties = c.Properties.Select(f => new JsonClaimProperty
                        {
                            Name = f.Key, Value = f.Value
                        }).ToList();
                    }

                    return jsonClaim;
                }).ToList()
            };

            return jsonIdentity;
        }

        public static AdminIdentity ToAdminIdentity(this JsonIdentity jsonIdentity)
        {
            if (jsonIdentity == null)
            {
                throw new ArgumentNullException(nameof(jsonIdentity));
            }

            var claims = new List<Claim>();
            if (jsonIdentity.Claims != null)
            {
                claims.AddRange(jsonIdentity.Claims.Select(
                    c =>
                    {
                        // The five-argument constructor keeps the value type and both issuers, so
                        // these fields come back as they were stored.
                        var claim = new Claim(c.Type, c.Value, c.ValueType, c.Issuer, c.OriginalIssuer);
                        if (c.Properties != null)
                        {
                            foreach (JsonClaimProperty claimProperty in c.Properties)
                            {
                                // A property name listed twice throws ArgumentException from the
                                // dictionary Add instead of overwriting the first value.
                                claim.Properties.Add(claimProperty.Name, claimProperty.Value);
                            }
                        }

                        return claim;
                    }));
            }

            // Type must match an IdentityType name exactly, case included: "Okta" yields
            // OktaIdentity, while "okta", a null Type or any other value reaches the
            // NotSupportedException below.
            if (jsonIdentity.Type == IdentityType.Windows.ToString())
            {
                return new WinIdentity(claims);
            }

            if (jsonIdentity.Type == IdentityType.O365.ToString())
            {
                return new Ms365Identity(claims);
            }

            if (jsonIdentity.Type == IdentityType.Okta.ToString())
            {
                return new OktaIdentity(claims);
            }

            throw new NotSupportedException(jsonIdentity.Type);
        }

        public static WinIdentity ToWinIdentity(this WindowsIdentity windowsIdentity)
        {
            if (windowsIdentity == null)
            {
                return null;
            }
            
            var claims = new List<Claim>();
            if (windowsIdentity.Claims != null)
            {
                // Primary and group SID claims are replaced by new string-typed claims named
                // urn:win:sid and urn:win:memberOf with issuer Win; every other claim is added as
                // the same instance.
                foreach (var claim in windowsIdentity.Claims)
                {
                    if (claim.Type == ClaimTypes.PrimarySid)
                    {
                        claims.Add(CreateWinStringClaim("urn:win:sid", claim.Value));
                    }
                    else if (claim.Type == ClaimTypes.GroupSid)
                    {
                        claims.Add(CreateWinStringClaim("urn:win:memberOf", claim.Value));
                    }
                    else
                    {
                        claims.Add(claim);
                    }
                }
            }

            return  new WinIdentity(claims);
        }

        /// <summary>
        /// The four-argument constructor sets both Issuer and OriginalIssuer to Win, and the value
        /// type is the XML Schema string type.
        /// </summary>
        private static Claim CreateWinStringClaim(string name, string value) => new Claim(name, value, "http://www.w3.org/2001/XMLSchema#string", "Win");

        /// <summary>
        /// The end of a Ping sign-in's validity in UTC, from its Exp claim: seconds since 1970 (as "exp" in a token)
        /// or a date; null when the claim is missing or unreadable.
        /// </summary>
        public static DateTime? GetValidTo(this PingIdentity pingIdentity)
        {
            var exp = pingIdentity.Exp;
            if (string.IsNullOrWhiteSpace(exp))
                return null;

            // Input made only of digits is read as Unix seconds, so "3600" gives one hour past the
            // epoch; a count outside DateTimeOffset's range, such as milliseconds, throws
            // ArgumentOutOfRangeException instead of returning null.
            if (long.TryParse(exp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;

            // A date without an offset is taken as UTC and one with an offset is shifted to UTC,
            // so the result has UTC kind.
            if (DateTime.TryParse(exp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
                return date;

            return null;
        }

    }
}
