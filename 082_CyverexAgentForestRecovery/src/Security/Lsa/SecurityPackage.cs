using System.Runtime.InteropServices;
using DSInternals.Common;
using DSInternals.Common.Interop;
using DSInternals.SAM;
using DSInternals.SAM.Interop;
using Microsoft.Win32.SafeHandles;

namespace Cyverex.Agent.ForestRecovery.Security.Lsa
{
    /// <summary>
    /// Owns one LSA policy handle opened in the constructor. Disposing closes it.
    /// </summary>
    public class LsaPolicyV2 : IDisposable
    {
        private SafeLsaPolicyHandle policyHandle;

        public LsaPolicyV2(LsaPolicyAccessMask accessMask)
            : this(null, accessMask)
        {
        }

        /// <summary>
        /// A null systemName opens the policy on the local machine. A failed open throws through
        /// Validator.
        /// </summary>
        public LsaPolicyV2(string? systemName, LsaPolicyAccessMask accessMask)
        {
            NtStatus result = NativeMethods.LsaOpenPolicy(systemName, accessMask, out policyHandle);
            Validator.AssertSuccess(result);
        }

        public void SetDnsDomainInformation(LsaDnsDomainInformation newDomainInfo)
        {
            Validator.AssertNotNull(newDomainInfo, "newDomainInfo");
            byte[] sidArray = (newDomainInfo.Sid != null) ? newDomainInfo.Sid.GetBinaryForm() : null;
            // The SID bytes are pinned so the address in the native struct stays valid during
            // LsaSetInformationPolicy. The handle is freed in finally.
            GCHandle sidHandle = GCHandle.Alloc(sidArray, GCHandleType.Pinned);

            try
            {
                // The using declarations free these buffers when the try block ends, after the
                // native call has finished with them.
                using var netbiosName = new LsaString(newDomainInfo.Name);
                using var fqdn = new LsaString(newDomainInfo.DnsDomainName);
                using var forestName = new LsaString(newDomainInfo.DnsForestName);
                // A missing Guid is sent as Guid.Empty.
                var native = new LsaDnsDomainInformationNativeV2
                {
                    DnsDomainName = fqdn,
                    DnsForestName = forestName,
                    Name = netbiosName,
                    DomainGuid = newDomainInfo.Guid ?? Guid.Empty,
                    Sid = sidHandle.AddrOfPinnedObject()
                };
                NtStatus result = NativeMethods.LsaSetInformationPolicy(policyHandle, native);
                Validator.AssertSuccess(result);
            }
            finally
            {
                sidHandle.Free();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && (policyHandle != null))
            {
                // Free unmanaged resource
                policyHandle.Dispose();
                // Clearing the field makes a second Dispose do nothing.
                policyHandle = null;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
    }

    /// <summary>
    /// Fields mirror the native LSA_UNICODE_STRING layout: length, maximum length, then buffer.
    /// Their order and types must not change.
    /// </summary>
    public struct LsaString : IDisposable
    {
        public ushort Length;

        public ushort MaximumLength;

        public IntPtr Buffer;

        /// <summary>
        /// A null or empty string becomes a zero length with a null Buffer, so there is nothing to
        /// free.
        /// </summary>
        public LsaString(string? s)
        {
            if (string.IsNullOrEmpty(s))
            {
                Length = 0;
                MaximumLength = 0;
                Buffer = IntPtr.Zero;
            }
            else
            {
                // Lengths are UTF-16 byte counts. "abc" gives Length 6 and MaximumLength 8, and
                // the two extra bytes hold the terminating null character.
                byte[] ansiBytes = System.Text.Encoding.Unicode.GetBytes(s);
                Length = (ushort)ansiBytes.Length;

                MaximumLength = (ushort)(Length + 2);
                Buffer = Marshal.AllocHGlobal(MaximumLength);
                Marshal.Copy(ansiBytes, 0, Buffer, Length);
                Marshal.WriteByte(Buffer, MaximumLength - 1, 0);
                Marshal.WriteByte(Buffer, MaximumLength - 2, 0);
            }
        }

        /// <summary>
        /// Copies of this struct share the same Buffer, so only one of them may be disposed.
        /// </summary>
        public void Dispose()
        {
            if (Buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Buffer);
                Buffer = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Released handles are closed with LsaClose. Zero and -1 count as invalid and are never
    /// closed.
    /// </summary>
    internal sealed class SafeLsaPolicyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeLsaPolicyHandle()
            : base(true)
        {
        }

        /// <summary>
        /// When ownsHandle is false, this object never closes the wrapped handle.
        /// </summary>
        public SafeLsaPolicyHandle(IntPtr preexistingHandle, bool ownsHandle)
            : base(ownsHandle)
        {
            this.SetHandle(preexistingHandle);
        }

        protected override bool ReleaseHandle()
        {
            return (NativeMethods.LsaClose(handle) == NtStatus.Success);
        }
    }
}
