using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The machine's physical memory in bytes, which the sessions' working-set limits ("25%") are a share of.
    /// </summary>
    internal static class MemoryInfo
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Total physical memory in bytes (Windows: GlobalMemoryStatusEx; elsewhere /proc/meminfo); 0 when unknown.
        /// </summary>
        internal static long GetPhysicalMemory()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                return GlobalMemoryStatusEx(ref status) ? (long)status.ullTotalPhys : 0;
            }

            const string memInfo = "/proc/meminfo";
            if (File.Exists(memInfo))
            {
                foreach (var line in File.ReadLines(memInfo))
                {
                    // "MemTotal:       16314196 kB"
                    if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                    {
                        var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        long kb;
                        if (parts.Length >= 2 && long.TryParse(parts[1], out kb))
                            return kb * 1024;
                    }
                }
            }

            return 0;
        }
    }
}
