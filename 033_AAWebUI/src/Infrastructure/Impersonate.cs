using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Web;
using AAWebUI.Controllers;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Security;

namespace AAWebUI
{
  /// <summary>
  /// The signed-in user of the current request, with the password and principal cached at sign-in; a user who signed
  /// in with Windows-integrated authentication is impersonated until End.
  /// </summary>
  internal sealed class Impersonate
  {
    private WindowsImpersonationContext _context;

    public UserInfo UInfo { get; private set; }

    public SecureString UISp { get; private set; }

    public AdminPrincipal Principal { get; private set; }

    /// <summary>False when the request has no signed-in user or the user's cached sign-in data is gone.</summary>
    public bool Begin()
    {
      UInfo = (HttpContext.Current?.User as CustomPrincipal)?.User;
      if (UInfo?.Id == null || !QuickSearchController.PwdCache.TryGetValue(UInfo.Id, out var info)) return false;
      UISp = info.Pwd;
      Principal = info.AdminPrincipal;
      if (UInfo.AuthType == AuthenticationFlow.WindowsIntegrated)
      {
        _context = HttpContext.Current.Request.LogonUserIdentity?.Impersonate();
      }
      return true;
    }

    /// <summary>Keeps a changed password for the user's later requests.</summary>
    public void UpdatePassword(SecureString password)
    {
      UISp = password;
      if (UInfo?.Id != null && QuickSearchController.PwdCache.TryGetValue(UInfo.Id, out var info)) info.Pwd = password;
    }

    public void End()
    {
      _context?.Undo();
      _context = null;
    }

    /// <summary>
    /// Logs a Windows user on with a password; null (and the Windows error code) when the logon fails.
    /// </summary>
    public static WindowsIdentity LogonUser(string user, string domain, SecureString password, WinLogonType logonType, int logonProvider, out uint logonErrorCode)
    {
      logonErrorCode = 0;
      IntPtr pwd = Marshal.SecureStringToGlobalAllocUnicode(password);
      IntPtr token = IntPtr.Zero;
      try
      {
        if (!LogonUser(user, domain, pwd, (int)logonType, logonProvider, out token))
        {
          logonErrorCode = (uint)Marshal.GetLastWin32Error();
          return null;
        }
        return new WindowsIdentity(token);
      }
      finally
      {
        Marshal.ZeroFreeGlobalAllocUnicode(pwd);
        if (token != IntPtr.Zero) CloseHandle(token);
      }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string userName, string domain, IntPtr password, int logonType, int logonProvider, out IntPtr token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
  }

  /// <summary>Windows logon types (LogonUser's dwLogonType).</summary>
  internal enum WinLogonType
  {
    Interactive = 2,
    Network = 3,
    Batch = 4,
    Service = 5,
    NetworkCleartext = 8,
    NewCredentials = 9
  }

  /// <summary>Secure string helpers; SExt does the work.</summary>
  internal static class U
  {
    public static SecureString MakeSecure(this string value) => value.ToSecureStr();

    public static string SecureStringToString(SecureString value) => value.ToInsecureStr();
  }
}
