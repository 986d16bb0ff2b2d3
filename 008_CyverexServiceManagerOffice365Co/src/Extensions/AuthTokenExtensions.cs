/*
 * Reads an AuthToken's expiry from its ExpiresOn string and reads identity facts from claims
 * decoded from its access-token JWT. Most getters go through GetSimpleClam, which takes the first
 * claim of a type. Wids and Name decode the token themselves, to collect every wids claim or to
 * try several name claims in turn. IsExpired builds on ExpiresOn, and IsGlobalAdmin builds on
 * Wids.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using EnsureThat;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions;

public static class AuthTokenExtensions
{
    /// <summary>
    /// ExpiresOn holds Unix seconds, counted from this UTC point.
    /// </summary>
    private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// threshold is in seconds: with 300, the token counts as expired five minutes early, and a
    /// missing or unparsable expiry also counts as expired.
    /// </summary>
    public static bool IsExpired(this AuthToken token, long threshold)
    {
        EnsureArg.IsNotNull(token, nameof(token));

        var expiresOn = token.ExpiresOn();
        if(expiresOn == DateTime.MinValue)
            return true;

        return DateTime.UtcNow > (token.ExpiresOn().AddSeconds(-threshold));
    }

    public static DateTime ExpiresOn(this AuthToken token)
    {
        EnsureArg.IsNotNull(token, nameof(token));

        // Example: "3600" gives 01:00 UTC on 1970-01-01; anything unparsable gives
        // DateTime.MinValue.
        if (!String.IsNullOrEmpty(token.ExpiresOn) && Int64.TryParse(token.ExpiresOn, out var expiry))
            return epoch.AddSeconds(expiry);

        return DateTime.MinValue;
    }

    public static string ClientId(this AuthToken token) =>
        GetSimpleClam(token, "appid");

    public static string Upn(this AuthToken token) =>
        GetSimpleClam(token, "upn");

    public static string[] Scopes(this AuthToken token)
    {
        var value = GetSimpleClam(token, "scp");
        if (value.IsEmpty())
            return Array.Empty<string>();

        // Example: "a  b a" becomes ["a", "b"], with the empty entry and the duplicate dropped.
        return value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
    }

    public static string[] Wids(this AuthToken token)
    {
        // A null token gives an empty array instead of throwing.
        if(token == null)
            return Array.Empty<string>();

        EnsureArg.IsNotNull(token, nameof(token));
        EnsureArg.IsNotNull(token.AccessToken, nameof(token.AccessToken));

        var handler = new JwtSecurityToken(token.AccessToken);

        return handler.Claims.Where(y => y.Type == "wids").Select(y => y.Value).ToArray();
    }

    /// <summary>
    /// Compares each wids value with a fixed role id through IsIdEqual; a null token gives false.
    /// </summary>
    public static bool IsGlobalAdmin(this AuthToken token) =>
        token?.Wids()?.Any(y => y.IsIdEqual("62e90394-69f5-4237-9190-012177145e10")) ?? false;

    public static string UserId(this AuthToken token) =>
        GetSimpleClam(token, "oid");

    public static string Name(this AuthToken token)
    {
        EnsureArg.IsNotNull(token, nameof(token));
        EnsureArg.IsNotNull(token.AccessToken, nameof(token.AccessToken));

        var handler = new JwtSecurityToken(token.AccessToken);

        // Returns the first of upn, unique_name, preferred_name and name that is present, or null
        // when none is.
        return (handler.Claims.FirstOrDefault(y => y.Type == "upn")
                    ?? handler.Claims.FirstOrDefault(y => y.Type == "unique_name")
                    ?? handler.Claims.FirstOrDefault(y => y.Type == "preferred_name")
                    ?? handler.Claims.FirstOrDefault(y => y.Type == "name"))?.Value;
    }

    public static string TenantId(this AuthToken token) => 
        GetSimpleClam(token, "tid");

    private static string GetSimpleClam(AuthToken token, string claimName)
    {
        EnsureArg.IsNotNull(token, nameof(token));
        EnsureArg.IsNotNull(token.AccessToken, nameof(token.AccessToken));

        // This only decodes the claims; the token's signature and lifetime are not checked here.
        var handler = new JwtSecurityToken(token.AccessToken);

        return handler.Claims.FirstOrDefault(y => y.Type == claimName)?.Value;
    }
}
