using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
namespace Cyverex.PolicyManager.Common.Security
{
/// <summary>
/// Represents an identity of the administrator obtained through SSO Identity Provider Ping Identity.
/// </summary>
public sealed class PingIdentity : AdminIdentity {
    public PingIdentity(IEnumerable<Claim> claims) : base(IdentityType.Ping.ToString(), claims) {
    }

    /// <summary>
    /// The subject claim doubles as the display name, so an identity without "urn:ping:sub" shows a
    /// null name.
    /// </summary>
    public override string DisplayName => Subject;

    public override string Id => Claims.GetStringClaim("urn:ping:id");

    public string Subject => Claims.GetStringClaim("urn:ping:sub");

    public string IdToken => Claims.GetStringClaim("urn:ping:idTkn");
    /// <summary>
    /// Prefers the dedicated validity claim and only falls back to the standard "exp" claim when it
    /// is absent; null when neither is present.
    /// </summary>
    public string Exp => Claims.GetStringClaim("urn:ping:validTo") ?? Claims.GetStringClaim("exp");

    /// <summary>
    /// Validation UTC date.
    /// </summary>
    public DateTime? ValidToUtc => this.GetValidTo();
}
}
