/*
 * Defines the credential record that ICredentialManagerApi.Write takes by reference, together with
 * a uint-based Persistence enum. Every text field is a raw IntPtr, so the caller supplies and
 * manages that memory itself.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order, so reordering them changes what native
    /// code reads. The Unicode charset has no effect on these fields because none of them is a
    /// managed string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PersistedCredential
    {
        public uint Flags;
        public Contracts.CredentialType Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    internal enum Persistence : uint
    {
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3
    }
}
