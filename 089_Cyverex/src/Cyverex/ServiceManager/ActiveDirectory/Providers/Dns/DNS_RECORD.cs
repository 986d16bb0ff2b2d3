/*
 * Record header of ushort, byte and uint fields, followed by Data. SizeIs takes its byte count
 * from the ushort DataLength, so Data holds at most 65535 bytes.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_RECORD
    {
        public ushort DataLength;
        public ushort Type;
        public byte Version;
        public byte Rank;
        public ushort Flags;
        public uint Serial;
        public uint TtlSeconds;
        public uint Reserved;
        public uint TimeStamp;
        [SizeIs("DataLength")] public byte[] Data;
    }
}
