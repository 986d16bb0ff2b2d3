using Cyverex.Agent.ForestRecovery.Common.Native;
using System.Runtime.InteropServices;

namespace Cyverex.Agent.ForestRecovery.Security.Native
{
    /// <summary>
    /// Invokes API calls to NetApi32.
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa370654(v=vs.85).aspx
    /// </summary>
    public class NetApi32 : INetApi32
    {
        /// <summary>
        /// Raw P/Invoke declarations stay private, so callers depend only on INetApi32.
        /// </summary>
        private sealed class Imports
        {
            /// <summary>
            /// CharSet.Unicode marshals every string as UTF-16 for the wide entry point. A null
            /// string is passed as a NULL pointer.
            /// </summary>
            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            internal static extern Win32Error NetJoinDomain(
                string? lpServer, // server to join to (NULL or "\0" means current machine)
                string? lpDomain, // domain to join (or workgroup)
                string? lpAccountOU, // optional account OU
                string? lpAccount, // optional username
                string? lpPassword, // optional password
                [MarshalAs(UnmanagedType.U4)] JoinOptions NameType // options
            );

            /// <summary>
            /// Unjoin the current machine to a workgroup or domain and optionally delete the computer account.
            /// </summary>
            [DllImport("netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern Win32Error NetUnjoinDomain(
                [Optional] string? lpServer, // to unjoin remote computer
                [Optional] string? lpAccount,
                [Optional] string? lpPassword,
                [MarshalAs(UnmanagedType.U4)] UnJoinOptions fUnjoinOptions);
        }

        /// <summary>
        /// Returns the Win32 status code unchanged. Nothing is thrown here, so callers must check
        /// the result.
        /// </summary>
        public Win32Error NetJoinDomain(
            string? lpServer,
            string? lpDomain,
            string? lpAccountOU,
            string? lpAccount,
            string? lpPassword,
            JoinOptions NameType)
        {
            return Imports.NetJoinDomain(lpServer, lpDomain, lpAccountOU, lpAccount, lpPassword, NameType);
        }

        /// <summary>
        /// Same pass-through as NetJoinDomain. The returned code, not the last error, carries the
        /// result.
        /// </summary>
        public Win32Error NetUnjoinDomain(string? lpServer, string? lpAccount, string? lpPassword, UnJoinOptions fUnjoinOptions)
        {
            return Imports.NetUnjoinDomain(lpServer, lpAccount, lpPassword, fUnjoinOptions);
        }
    }
}
