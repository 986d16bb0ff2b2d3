using System.Runtime.InteropServices;
using System.Text;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Native;
using Microsoft.Win32.SafeHandles;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    /// <summary>
    /// The mpr.dll network connection calls behind IWNetApi (SMB shares the backups are read from
    /// and written to); each returns the call's Win32 error.
    /// </summary>
    public class WNetApi : IWNetApi
    {
        public Win32Error WNetAddConnection(ref NETRESOURCE netResource, string password, string userName, int flags)
        {
            return NativeMethods.WNetAddConnection2(ref netResource, password, userName, flags);
        }

        public Win32Error WNetCancelConnection(string shareName, bool force)
        {
            return NativeMethods.WNetCancelConnection2(shareName, 0, force);
        }

        public Win32Error WNetGetUser(string shareName, StringBuilder buffUserName, ref uint nLength)
        {
            return NativeMethods.WNetGetUser(shareName, buffUserName, ref nLength);
        }

        public Win32Error WNetOpenEnum(ResourceScope scope, ResourceType type, ResourceUsage usage, IntPtr pNetResource, out SafeHandle hEnumHandlde)
        {
            var result = NativeMethods.WNetOpenEnum(scope, type, usage, pNetResource, out var handle);
            hEnumHandlde = handle;
            return result;
        }

        public Win32Error WNetEnumResource(SafeHandle hEnum, ref uint cCount, IntPtr pBuffer, ref uint bufferSize)
        {
            return NativeMethods.WNetEnumResource(hEnum, ref cCount, pBuffer, ref bufferSize);
        }

        /// <summary>
        /// An enumeration handle of WNetOpenEnum, closed with WNetCloseEnum.
        /// </summary>
        private sealed class WNetEnumHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public WNetEnumHandle() : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                return (int)NativeMethods.WNetCloseEnum(handle) == Win32Error.ERROR_SUCCESS;
            }
        }

        private static class NativeMethods
        {
            [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
            public static extern Win32Error WNetAddConnection2(ref NETRESOURCE netResource, string password, string userName, int flags);

            [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
            public static extern Win32Error WNetCancelConnection2(string name, int flags, [MarshalAs(UnmanagedType.Bool)] bool force);

            [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
            public static extern Win32Error WNetGetUser(string name, StringBuilder userName, ref uint length);

            [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
            public static extern Win32Error WNetOpenEnum(ResourceScope scope, ResourceType type, ResourceUsage usage, IntPtr netResource, out WNetEnumHandle enumHandle);

            [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
            public static extern Win32Error WNetEnumResource(SafeHandle enumHandle, ref uint count, IntPtr buffer, ref uint bufferSize);

            [DllImport("mpr.dll")]
            public static extern Win32Error WNetCloseEnum(IntPtr enumHandle);
        }
    }
}
