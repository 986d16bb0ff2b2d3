/*
 * Thin P/Invoke layer over the Windows Credential Manager functions in Advapi32. Each public
 * method forwards its arguments unchanged to the matching import and returns its Boolean result.
 * SetLastError is on for every import, so after a false return the caller can read the Win32
 * error, as CredentialService does with GetHRForLastWin32Error.
 */
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    public class CredentialManagerApi : ICredentialManagerApi
    {
        /// <summary>
        /// CredRead returns a pointer to a buffer that the system allocates; it must later go to
        /// CredFree, which CredentialHandle does. The reserved flag must be 0.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead([MarshalAs(UnmanagedType.LPWStr)] string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWrite([In] ref PersistedCredential userCredential, [In] UInt32 flags);

        /// <summary>
        /// CredEnumerate yields a count and a pointer to an array of credential pointers, and a
        /// single CredFree on the array pointer releases them all.
        /// </summary>
        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredEnumerate")]
        private static extern bool CredEnumerate([MarshalAs(UnmanagedType.LPWStr)] string filter, int flag, out int count, out IntPtr pCredentials);

        /// <summary>
        /// Internal and static so that CredentialHandle can free buffers without an instance.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        internal static extern bool CredFree([In] IntPtr cred);

        [DllImport("Advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredDelete(
            [MarshalAs(UnmanagedType.LPWStr)] string target,
            CredentialType type,
            int reservedFlag);

        public bool Read(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr)
        {
            return CredRead(target, type, reservedFlag, out credentialPtr);
        }

        public bool Write(ref PersistedCredential userCredential, uint flags)
        {
            return CredWrite(ref userCredential, flags);
        }

        public bool Enumerate(string filter, int flag, out int count, out IntPtr pCredentials)
        {
            return CredEnumerate(filter, flag, out count, out pCredentials);
        }

        public bool Free(IntPtr cred)
        {
            return CredFree(cred);
        }

        public bool Delete(string target, CredentialType type, int reservedFlag)
        {
            return CredDelete(target, type, reservedFlag);
        }
    }
}
