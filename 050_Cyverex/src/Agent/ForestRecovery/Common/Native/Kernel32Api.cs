using System.Runtime.InteropServices;
using Cyverex.Agent.ForestRecovery.Common.Contracts.Native;

namespace Cyverex.Agent.ForestRecovery.Common.Native
{
    /// <summary>
    /// The kernel32 calls behind IKernel32Api; each returns the call's own success flag, the error
    /// is left in Marshal.GetLastWin32Error.
    /// </summary>
    public class Kernel32Api : IKernel32Api
    {
        public bool SetComputerName(string newComputerName)
        {
            return NativeMethods.SetComputerName(newComputerName);
        }

        public bool SetComputerNameEx(COMPUTER_NAME_FORMAT NameType, string newComputerName)
        {
            return NativeMethods.SetComputerNameEx(NameType, newComputerName);
        }

        public bool GetDiskFreeSpaceEx(string path, out long freeBytesAvailableToCaller, out long totalNumberOfBytes, out long totalNumberOfFreeBytes)
        {
            return NativeMethods.GetDiskFreeSpaceEx(path, out freeBytesAvailableToCaller, out totalNumberOfBytes, out totalNumberOfFreeBytes);
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool SetComputerName(string lpComputerName);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool SetComputerNameEx(COMPUTER_NAME_FORMAT NameType, string lpBuffer);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out long lpFreeBytesAvailable, out long lpTotalNumberOfBytes, out long lpTotalNumberOfFreeBytes);
        }
    }
}
