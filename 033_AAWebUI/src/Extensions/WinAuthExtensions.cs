/*
 * Authenticates a Windows user name and password and returns an AdminPrincipal. AuthWinUser
 * performs a network logon, then impersonates the logged-on principal. Under impersonation it
 * reads the directory display name and records a web login. When no display name is found it falls
 * back to the principal's name. After impersonation ends it converts the principal to a
 * WinIdentity carrying that display name. A null principal from LogonUser returns null, with
 * LogonUser's error code left in logonErrorCode.
 */
using System;
using AAWebUI.Infrastructure.Security;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common.Security;

namespace AAWebUI.Extensions
{
  internal static class WinAuthExtensions
  {

    internal static AdminPrincipal AuthWinUser(this System.Web.HttpResponseBase response, string user, string domain, string password, out string displayName, out uint logonErrorCode)
    {
      logonErrorCode = 0;
      displayName = null;
      WinIdentity winIdentity=null;
      response.AppendToLog($"[AuthWinUser]LogonUser-Begin: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.ffffffZ}");
      // A null password becomes an empty SecureString; otherwise surrounding whitespace is trimmed
      // before the password is secured.
      using (var principal = Impersonate.LogonUser(user, domain, password != null ? U.MakeSecure(password.Trim()) : new System.Security.SecureString(), WinLogonType.Network, 3 /*preferredLogonProvider*/, out logonErrorCode))
      {
        response?.AppendToLog($"[AuthWinUser]LogonUser-Complete: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.ffffffZ}");
        if (principal == null)
        {
          return null;
        }
        response?.AppendToLog($"[AuthWinUser]ImpersonateUser-Begin: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.ffffffZ}");
        using (new WebWindowsImpersonationContext(principal))
        {
          response?.AppendToLog($"[AuthWinUser]ImpersonateUser-Complete: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.ffffffZ}");
          var userPrincipalName = UserInfoHelper.ResolveIdentityDisplayName();
          displayName = !string.IsNullOrWhiteSpace(userPrincipalName) ? userPrincipalName : principal.Name;
          response?.AppendToLog($"[AuthWinUser]UserPrincipal-Complete. Name: '{displayName}' {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.ffffffZ}");
          // A failure to record the login is only logged, so it never blocks sign-in.
          try
          {
            var comms = CommunicationMgr.GetCommunicationManager(true);
            comms.AddWebLoginRecord();
          }
          catch (Exception e)
          {
            response?.AppendToLog($"[AuthWinUser]Login-AddWebLoginRecord: {e.Message}");
          }
        }
        if (string.IsNullOrWhiteSpace(displayName))
        {
          displayName = principal.Name;
        }
        winIdentity = principal.ToWinIdentity();
        winIdentity.SetDisplayName(displayName);
      }
      if (winIdentity == null )
      {
          return null;
      }
      return new AdminPrincipal(winIdentity);
    }
  }
}
