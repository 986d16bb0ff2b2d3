// Stand-in for the SimpleImpersonation package (not served by any registry here): UserCredentials and LogonType,
// the members the code calls. On Windows it logs the user on through advapi32 LogonUser and hands back the token;
// elsewhere there is no Windows logon, so LogonUser throws PlatformNotSupportedException.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SimpleImpersonation
{
    /// <summary>The logon types of advapi32 LogonUser.</summary>
    public enum LogonType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkCleartext = 8,
        NewCredentials = 9,
    }

    /// <summary>A user name (plain, DOMAIN\user or user@domain) and password to log on with.</summary>
    public sealed class UserCredentials
    {
        private readonly string _domain;
        private readonly string _username;
        private readonly string _password;

        public UserCredentials(string username, string password)
        {
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("Username cannot be null or empty.", nameof(username));

            var slash = username.IndexOf('\\');
            if (slash >= 0)
            {
                _domain = username.Substring(0, slash);
                _username = username.Substring(slash + 1);
            }
            else
            {
                // user@domain is passed whole with no domain, as LogonUser accepts a UPN.
                _domain = username.Contains('@') ? null : ".";
                _username = username;
            }

            _password = password;
        }

        public UserCredentials(string domain, string username, string password)
        {
            _domain = domain;
            _username = username;
            _password = password;
        }

        public string Domain => _domain;

        public string Username => _username;

        /// <summary>Logs the user on and returns the access token; the caller disposes it.</summary>
        public SafeAccessTokenHandle LogonUser(LogonType logonType)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException($"Cannot log on '{_username}': Windows logon (advapi32 LogonUser) is only available on Windows.");

            // NewCredentials needs the WinNT50 provider; the others use the default one.
            var provider = logonType == LogonType.NewCredentials ? Logon32ProviderWinNt50 : Logon32ProviderDefault;
            if (!NativeLogonUser(_username, _domain, _password, (int)logonType, provider, out var token))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            return token;
        }

        private const int Logon32ProviderDefault = 0;
        private const int Logon32ProviderWinNt50 = 3;

        [DllImport("advapi32.dll", EntryPoint = "LogonUserW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool NativeLogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);
    }
}
