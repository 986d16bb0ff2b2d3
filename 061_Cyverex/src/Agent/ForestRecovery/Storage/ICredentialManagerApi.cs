/*
 * Declares bool-returning credential-store operations over raw pointers. Read and Enumerate return
 * IntPtr results through out parameters, Write takes a PersistedCredential by reference, and Free
 * takes an IntPtr back.
 */
using System;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    public interface ICredentialManagerApi
    {
        bool Read(string target, Cyverex.Agent.ForestRecovery.Storage.Contracts.CredentialType type, int reservedFlag, out IntPtr credentialPtr);
        bool Write(ref PersistedCredential userCredential, uint flags);
        bool Enumerate(string? filter, int flag, out int count, out IntPtr pCredentials);
        bool Free(IntPtr cred);
        bool Delete(string target, Cyverex.Agent.ForestRecovery.Storage.Contracts.CredentialType type, int reservedFlag);
    }
}
