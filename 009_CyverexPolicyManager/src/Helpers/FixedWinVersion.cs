using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Cyverex.PolicyManager.Helpers
{
    /// <summary>
    /// Reads the real OS version from ntdll, bypassing the compatibility shims that can make
    /// Environment.OSVersion report a lower version.
    /// </summary>
    class FixedWinVersion
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OSVERSIONINFOEX
        {
            // The OSVersionInfoSize field must be set to Marshal.SizeOf(typeof(OSVERSIONINFOEX))
            internal int OSVersionInfoSize;

            // The major version of the operating system
            internal int MajorVersion;

            // The minor version of the operating system
            internal int MinorVersion;

            // The build number of the operating system
            internal int BuildNumber;

            // The operating system platform  (Win32_NT)
            internal int PlatformId;

            // A null-terminated string, such as CSDVersion
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string CSDVersion;

            // The major version number of the operating system's service pack
            internal ushort ServicePackMajor;

            // The minor version number of the operating system's service pack
            internal ushort ServicePackMinor;

            // A bit mask that identifies the product suites available on the system
            internal short SuiteMask;

            // Any additional information about the system
            internal byte ProductType;

            // Reserved for future use
            internal byte Reserved;
        }

        [DllImport("ntdll.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [SecurityCritical]
        internal static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);
        
        public static OSVERSIONINFOEX GetFixedVersion()
        {
            // RtlGetVersion checks the size field to tell which structure layout it was given, so
            // it has to be set before the call.
            OSVERSIONINFOEX version = new OSVERSIONINFOEX
                                          {
                                              OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX))
                                          };

            // A nonzero return is an NTSTATUS failure code, and the structure contents are then
            // unreliable.
            if (RtlGetVersion(ref version) != 0)
                throw new Exception("Faield to get version");
            return version;
        }

        /// <summary>
        /// Returns major.minor.build, for example "10.0.19045", or "&lt;Unknown&gt;" on any
        /// failure; it never throws.
        /// </summary>
        public static string GetFullVersion()
        {
            try
            {
                OSVERSIONINFOEX version = GetFixedVersion();
                return string.Format("{0}.{1}.{2}", version.MajorVersion, version.MinorVersion, version.BuildNumber);
            }
            catch (Exception)
            {
            }

            return "<Unknown>";
        }
    }
}
