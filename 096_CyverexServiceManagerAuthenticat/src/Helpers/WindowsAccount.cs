using EnsureThat;
using Microsoft.Win32.SafeHandles;

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Cyverex.ServiceManager.Authentication.Helpers;

/// <summary>
/// The Windows logon provider. See https://msdn.microsoft.com/en-us/library/windows/desktop/aa378184(v=vs.85).aspx.
/// </summary>
public class WindowsAccount
{
    /// <summary>
    /// Holds the bare account name once any authority prefix has been removed.
    /// </summary>
    private readonly string username;

    private readonly string authority;

    private readonly string password;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsAccount"/> class.
    /// </summary>
    ///
    /// <param name="username"> Name of the user. </param>
    /// <param name="authority"> Name of the authority. </param>
    /// <param name="password"> The password. </param>
    ///
    /// <exception cref="ArgumentNullException"> Thrown when one or more required arguments are null. </exception>
    public WindowsAccount(string username, string authority, string password)
    {

        EnsureArg.IsNotEmpty(username);
        EnsureArg.IsNotEmpty(password);

        this.authority = authority;
        this.username = username;
        this.password = password;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool LogonUser(
        string username,
        string domain,
        string password,
        LogonType type,
        LogonProvider provider,
        out SafeAccessTokenHandle userToken);

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsAccount"/> class.
    /// Has NTAUTHORITY with domain\user.
    /// </summary>
    ///
    /// <param name="username"> Name of the user. </param>
    /// <param name="password"> The password. </param>
    ///
    /// <exception cref="ArgumentNullException"> Thrown when one or more required arguments are null. </exception>
    public WindowsAccount(string username, string password)
    {
        EnsureArg.IsNotEmpty(username);
        EnsureArg.IsNotEmpty(password);

        this.username = username;
        this.password = password;

        var parts = username.Split('\\');
        if (parts.Length == 2)
        {
            authority = parts[0];
            this.username = parts[1];
        }
        else
        {
            this.username = username;
        }
    }

    /// <summary>
    /// Logs on.
    /// </summary>
    ///
    /// <returns> A WindowsIdentity. </returns>
    public WindowsIdentity Logon()
    {
        // The token handle is disposed when this method returns, so WindowsIdentity must take its
        // own duplicate of the token during construction.
        using var safeToken = LogonUser();
        return new WindowsIdentity(safeToken.DangerousGetHandle());
    }

    private SafeAccessTokenHandle LogonUser()
    {
        // Network logon checks the credentials without creating an interactive session.
        if (LogonUser(username, authority, password, LogonType.Network, LogonProvider.WinNT50, out var userToken))
        {
            return userToken;
        }

        // The first error is captured now, because the retry would overwrite the last Win32 error.
        var user32Error = Marshal.GetLastWin32Error();

        // Retry with local mechanism
        if (authority is null && username?.Contains('@') != true)
        {
            if (LogonUser(username, ".", password, LogonType.Network, LogonProvider.WinNT50, out userToken))
            {
                return userToken;
            }
        }

        // The error reported is the first attempt's error, not the retry's.
        throw new Win32Exception(user32Error);
    }

    private enum LogonType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkCleartText = 8,
        NewCredentials = 9,
    }

    private enum LogonProvider
    {
        Default = 0,
        WinNT35 = 1,
        WinNT40 = 2,
        WinNT50 = 3,
    }
}
