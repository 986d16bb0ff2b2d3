using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Cyverex.ServiceManager.ActiveDirectory.Ldap
{
    /// <summary>
    /// Opaque cookie passed from the client to AD.
    /// </summary>
    /// <remarks>https://learn.microsoft.com/en-us/previous-versions/windows/desktop/ms677627(v=vs.85)</remarks>
    public class DirSyncCookie
    {
        /// <summary>
        /// A null cookie leaves every property at its default, with UsnVector and UtdVector null.
        /// </summary>
        internal DirSyncCookie(byte[] nativeCookie)
        {
            if (nativeCookie != null)
            {
                Parse(nativeCookie);
            }
        }

        private void Parse(byte[] nativeCookie)
        {
            // Fields are read in strict wire order; moving any read shifts every field after it.
            using (var reader = new BinaryReader(new MemoryStream(nativeCookie)))
            {
                Signature = reader.ReadUInt32();
                Version = reader.ReadUInt32();
                // The 64-bit stamp is read with DateTime.FromBinary, which treats it as .NET
                // binary encoding.
                CreationTime = DateTime.FromBinary(reader.ReadInt64());
                Reserved = reader.ReadUInt64();
                UtdVectorSize = reader.ReadUInt32();
                UsnVector = new UsnVector();
                UsnVector.UsnHighObjUpdate = reader.ReadUInt64();
                UsnVector.UsnReserved = reader.ReadUInt64();
                UsnVector.UsnHighPropUpdate = reader.ReadUInt64();
                SourceDsaInvocationID = new Guid(reader.ReadBytes(Marshal.SizeOf<Guid>()));

                // The up-to-date vector is optional and is only parsed when bytes remain after the
                // fixed header.
                if (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    UtdVector = new UptodateVector();
                    UtdVector.Version = reader.ReadUInt32();
                    UtdVector.Reserved1 = reader.ReadUInt32();
                    UtdVector.NumCursors = reader.ReadUInt32();
                    UtdVector.Reserved2 = reader.ReadUInt32();
                    UtdVector.Cursors = new UptodateCursor[UtdVector.NumCursors];
                    // Each cursor takes 24 bytes, a 16-byte GUID plus an 8-byte USN; a short
                    // buffer makes the reader throw.
                    for (int i = 0; i < (long) UtdVector.NumCursors; i++)
                    {
                        UtdVector.Cursors[i].DsaId = new Guid(reader.ReadBytes(Marshal.SizeOf<Guid>()));
                        UtdVector.Cursors[i].UsnHighPropUpdate = reader.ReadUInt64();
                    }
                }
            }
        }

        /// <summary>
        /// This member must be set to 0x4B525453.
        /// </summary>
        public uint Signature { get; private set; }

        /// <summary>
        /// This member must be set to 1.
        /// </summary>
        public uint Version { get; private set; }

        /// <summary>
        /// Specifies the time when the cookie was created. This value is used for comparison only.
        /// </summary>
        public DateTime CreationTime { get; private set; }

        public ulong Reserved { get; private set; } = 0;

        /// <summary>
        /// Number of bytes that are contained in the up-to-date (UTD) vector structure pointed to by <see cref="UtdVector"/>.
        /// </summary>
        public uint UtdVectorSize { get; private set; } = 0;

        /// <summary>
        /// Partition context's most recent USN vector.
        /// </summary>
        public UsnVector UsnVector { get; private set; } = null;

        /// <summary>
        /// Invocation ID of the DSA associated with the most recent USN vector update.
        /// </summary>
        public Guid SourceDsaInvocationID { get; private set; } = Guid.Empty;

        /// <summary>
        /// See <see cref="UptodateVector"/>.
        /// </summary>
        public UptodateVector UtdVector { get; private set; } = null;

        public override string ToString()
        {
            return $"CreationTime: {CreationTime} Source ID: {SourceDsaInvocationID} {UsnVector} {UtdVector}";
        }
    }
}
