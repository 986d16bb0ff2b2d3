using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Cyverex.SuspendTool.Extension.AD
{
    /// <summary>
    /// Who can unprotect: this process, this logon session, or any process.
    /// </summary>
    public enum MemoryProtectionScope
    {
        SameProcess = 0x00,
        CrossProcess = 0x01,
        SameLogon = 0x02
    }

    /// <summary>
    /// In-place protection of a buffer (a multiple of 16 bytes) with Windows' CryptProtectMemory, which
    /// .NET Framework offered as ProtectedMemory and .NET does not.
    /// </summary>
    public static class ProtectedMemory
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptProtectMemory(byte[] pData, uint cbData, uint dwFlags);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectMemory(byte[] pData, uint cbData, uint dwFlags);

        public static void Protect(byte[] userData, MemoryProtectionScope scope)
        {
            if (!CryptProtectMemory(userData, (uint)userData.Length, (uint)scope))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public static void Unprotect(byte[] encryptedData, MemoryProtectionScope scope)
        {
            if (!CryptUnprotectMemory(encryptedData, (uint)encryptedData.Length, (uint)scope))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
