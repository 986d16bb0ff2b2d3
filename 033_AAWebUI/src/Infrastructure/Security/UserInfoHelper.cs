/*
 * Builds UserInfo records for the authentication code, either from a Windows identity for
 * integrated sign-in or from JSON stored in a forms ticket. ResolveIdentityDisplayName reads the
 * directory display name of whoever the thread currently runs as, so callers impersonate first.
 * Its failures are logged and give null.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Web;
using AAWebUI.Models;
using Newtonsoft.Json;

namespace AAWebUI.Infrastructure.Security
{
  internal static class UserInfoHelper
  {
    internal static UserInfo CreateFromIdentity(WindowsIdentity identity)
    {
      if (identity == null) return null;
      var user = identity.Name?.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
      if (user == null || user.Length == 0) return null;
      return new UserInfo
      {
        Id = Guid.NewGuid().ToString().ToLower(),
        UserName = user[user.Length - 1],
        Domain = user.Length > 1 ? user[0] : null,
        LoginId = identity.Name,
        DisplayName = null,
        AuthType = AuthenticationFlow.WindowsIntegrated
      };
    }

    internal static UserInfo CreateFromString(string userData)
    {
      // Empty input and JSON errors both return null, traced rather than thrown.
      if (string.IsNullOrEmpty(userData)) return null;
      try
      {
        return JsonConvert.DeserializeObject<UserInfo>(userData);
      }
      catch (Exception e)
      {
        System.Diagnostics.Trace.TraceWarning("Error: {0}", e);
        return null;
      }
    }

    internal static string ResolveIdentityDisplayName()
    {
      try
      {
        return UserPrincipal.Current?.DisplayName;
      }
      catch (Exception e)
      {
        HttpContext.Current?.Response?.AppendToLog($"[CyverexError]Login-ResolveIdentityDisplayName:{e}");
        return null;
      }
    }

    #region Private
    private static string GetDisplayName(WindowsIdentity identity)
    {
      var principal = new WindowsPrincipal(identity);
      using (new WebWindowsImpersonationContext(principal))
      {
        return ResolveIdentityDisplayName();
      }
    }
    #endregion Private
  }
}
