/*
 * Owns a credential buffer that the Credential Manager allocated and frees it with CredFree when
 * released; zero and -1 count as invalid.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using Microsoft.Win32.SafeHandles;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    internal class CredentialHandle : CriticalHandleZeroOrMinusOneIsInvalid
    {
        public CredentialHandle(IntPtr handle)
        {
            SetHandle(handle);
        }

        public PersistedCredential GetCredential()
        {
            if (IsInvalid)
            {
                throw new InvalidOperationException();
            }

            // Only the fixed fields are copied; the string pointers inside still point into the
            // native buffer, so they must be read before the handle is disposed.
            var credential = Marshal.PtrToStructure<PersistedCredential>(handle);
            return credential;
        }

        override protected bool ReleaseHandle()
        {
            if (IsInvalid)
            {
                return false;
            }
            CredentialManagerApi.CredFree(handle);
            SetHandleAsInvalid();
            return true;
        }
    }
}
