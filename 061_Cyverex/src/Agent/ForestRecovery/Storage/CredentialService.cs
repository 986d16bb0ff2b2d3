/*
 * Wraps Windows Credential Manager, through the injected ICredentialManagerApi, to store, read,
 * list and delete credentials. WriteCredential stamps each entry with the agent Id as its comment
 * and with session persistence. EnumCredentialsAsync filters on that comment, which is how
 * RemoveCredentialsAsync deletes only entries carrying this agent's Id. Native data is copied into
 * managed Credential objects, and the async methods run synchronously and return completed tasks.
 */
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using System.Runtime.InteropServices;


namespace Cyverex.Agent.ForestRecovery.Storage
{
    public class CredentialService : ICredentialService
    {
        /// <summary>
        /// Entries written here use session persistence rather than being stored permanently.
        /// </summary>
        private readonly Persistence defaultPersistence = Persistence.Session;
        private readonly ILog log;
        private readonly IAgentConfiguration agentconfig;
        private readonly ICredentialManagerApi credentialManagerApi;

        public CredentialService(ILog log, IAgentConfiguration agentconfig, ICredentialManagerApi credentialManagerApi)
        {
            this.log = log;
            this.agentconfig = agentconfig;
            this.credentialManagerApi = credentialManagerApi;
        }

        public Task<Credential> GetCredentialAsync(string target)
        {
            IntPtr credPtr = IntPtr.Zero;

            // A failed read, whatever the cause, is returned as a default Credential rather than
            // an exception.
            if (!credentialManagerApi.Read(target, CredentialType.DomainPassword, 0, out credPtr))
            {
                return Task.FromResult(default(Credential));
            }

            using (var credHandle = new CredentialHandle(credPtr))
            {
                // ReadCredential copies every string into managed memory inside the using block,
                // so the returned Credential does not depend on the native buffer.
                return Task.FromResult(ReadCredential(credHandle.GetCredential()));
            }
        }

        public Task<Credential> SetCredentialAsync(string target, string account, string password)
        {
            log.Info("Setting credential to access " + target + ". Account: " + account);

            // Reads the entry back so the caller receives what the store now holds; only target
            // and account are logged, never the password.
            WriteCredential(target, account, password, CredentialType.DomainPassword);
            return GetCredentialAsync(target);
        }

        public Task<IEnumerable<Credential>> EnumCredentialsAsync(bool ownedOnly = true)
        {
            var result = new List<Credential>();

            int count;
            IntPtr pCredentials;

            // A null filter and zero flags ask for every entry.
            if (!credentialManagerApi.Enumerate(null, 0, out count, out pCredentials))
            {
                // ERROR_NOT_FOUND (1168) means the store holds no credentials.
                if (Marshal.GetLastWin32Error() == 1168)
                {
                    return Task.FromResult<IEnumerable<Credential>>(result);
                }
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            for (var n = 0; n < count; n++)
            {
                // pCredentials points to an array of pointers, one per credential; slot n is at n
                // times the pointer size, for example byte offset 16 for n = 2 in a 64-bit
                // process.
                var credential = Marshal.ReadIntPtr(pCredentials, n * Marshal.SizeOf(typeof(IntPtr)));
                var cred = ReadCredential(Marshal.PtrToStructure<PersistedCredential>(credential));

                // With ownedOnly, entries whose comment is missing or differs from this agent's Id
                // are skipped; ownedOnly false returns every entry.
                if (ownedOnly && (cred.Comment == null || cred.Comment != agentconfig.Id.ToString()))
                {
                    continue;
                }

                result.Add(cred);
            }

            // Freed only after every entry has been copied into a managed Credential.
            if (pCredentials != IntPtr.Zero)
            {
                credentialManagerApi.Free(pCredentials);
            }

            return Task.FromResult<IEnumerable<Credential>>(result);            
        }

        public Task RemoveCredentialAsync(string target)
        {
            log.Info("Removing credential. Target: " + target);

            if (!credentialManagerApi.Delete(target, CredentialType.DomainPassword, 0))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
            return Task.CompletedTask;
        }

        public async Task RemoveCredentialsAsync()
        {
            // Uses the default ownedOnly = true, so only entries stamped with this agent's Id are
            // deleted, one DomainPassword Delete per target; the first failure throws and leaves
            // the rest in place.
            var credentils = await EnumCredentialsAsync();
            foreach (var cred in credentils)
            {
                await RemoveCredentialAsync(cred.Target);
            }
        }

        private Credential ReadCredential(PersistedCredential credential)
        {
            var target = Marshal.PtrToStringUni(credential.TargetName);
            var username = Marshal.PtrToStringUni(credential.UserName);
            var comment = Marshal.PtrToStringUni(credential.Comment);
            string secret = null;
            if (credential.CredentialBlob != IntPtr.Zero)
            {
                // CredentialBlobSize is in bytes and the blob holds UTF-16 text, so halving gives
                // the character count: a 16-byte blob yields an 8-character secret.
                secret = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }

            return new Credential(target, username, secret, comment, credential.Type);
        }

        public void WriteCredential(string target, string userName, string secret, CredentialType type)
        {
            var secretBytes = secret == null ? null : Encoding.Unicode.GetBytes(secret);

            // Version 6.1 is Windows 7 and Server 2008 R2, so older systems get the 512-byte
            // limit; at 2560 bytes a 1,300-character password (2,600 UTF-16 bytes) is rejected.
            var maximumBlobSize = Environment.OSVersion.Version < new Version(6, 1) ? 512 : 2560;

            if (secretBytes != null && secretBytes.Length > maximumBlobSize)
            {
                throw new ArgumentOutOfRangeException(
                    "password", $"The secret message size is more then {maximumBlobSize} bytes.");
            }

            // Four strings are copied into unmanaged memory for the write. The Comment carries the
            // agent Id that EnumCredentialsAsync filters on, and a null userName falls back to the
            // current user. The blob size counts secret bytes without the terminator, matching the
            // halving in ReadCredential, so a null secret gives size 0.
            var credential = new PersistedCredential
            {
                AttributeCount = 0,
                Attributes = IntPtr.Zero,
                Comment = Marshal.StringToCoTaskMemUni(agentconfig.Id.ToString()),
                TargetAlias = IntPtr.Zero,
                Type = type,
                Persist = (uint)defaultPersistence,
                CredentialBlobSize = (uint)(secretBytes == null ? 0 : secretBytes.Length),
                TargetName = Marshal.StringToCoTaskMemUni(target),
                CredentialBlob = Marshal.StringToCoTaskMemUni(secret),
                UserName = Marshal.StringToCoTaskMemUni(userName ?? Environment.UserName)
            };

            var written = credentialManagerApi.Write(ref credential, 0);
            // Captured immediately, before the FreeCoTaskMem calls below can change the thread's
            // last error.
            var lastError = Marshal.GetHRForLastWin32Error();

            // All unmanaged copies are freed whether or not Write succeeded, before any exception
            // is thrown.
            Marshal.FreeCoTaskMem(credential.TargetName);
            Marshal.FreeCoTaskMem(credential.CredentialBlob);
            Marshal.FreeCoTaskMem(credential.UserName);
            Marshal.FreeCoTaskMem(credential.Comment);

            if (!written)
            {
                Marshal.ThrowExceptionForHR(lastError);
            }
        }
    }
}
