/*
 * Reads an AuthenticationToken's lifetime and the claims of its access token, which is parsed as a
 * JWT.
 */
using EnsureThat;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Cyverex.Agent.ForestRecovery.Client.Models
{
  public static class TokenExtensions
  {
    public static TimeSpan GetLifeTime(this AuthenticationToken token)
    {
      EnsureArg.IsNotNull(token, nameof(token));
      // ExpiresIn holds whole seconds. A missing or non-numeric value gives a zero lifetime.
      if (!string.IsNullOrEmpty(token.ExpiresIn) && long.TryParse(token.ExpiresIn, out long expiresIn))
      {
        return TimeSpan.FromSeconds(expiresIn);
      }
      return default;
    }
    public static bool IsExpired(this AuthenticationToken token, DateTime retrievedTime)
    {
      EnsureArg.IsNotNull(token, nameof(token));
      // A token counts as expired after half its lifetime, e.g. 3600 s retrieved at 10:00 expires
      // at 10:30. The comparison uses UtcNow, so retrievedTime must be UTC.
      DateTime validExpireTime = retrievedTime + (token.GetLifeTime() / 2);
      return DateTime.UtcNow > validExpireTime;
    }

    public static string? GetClientId(this AuthenticationToken token)
    {
      EnsureArg.IsNotNull(token, nameof(token));
      EnsureArg.IsNotNull(token.AccessToken, nameof(token.AccessToken));
      // Returns the first appid claim value, or null when absent.
      return new JwtSecurityToken(token.AccessToken).Claims.FirstOrDefault(l => l.Type == "appid")?.Value;
    }

    public static IEnumerable<string> GetRoles(this AuthenticationToken token)
    {
      EnsureArg.IsNotNull(token, nameof(token));
      EnsureArg.IsNotNull(token.AccessToken, nameof(token.AccessToken));
      // Collects every role claim value into an array, which is empty when there are none.
      return new JwtSecurityToken(token.AccessToken).Claims.Where(l => l.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role").Select(l => l.Value).ToArray();
    }

  }
}
