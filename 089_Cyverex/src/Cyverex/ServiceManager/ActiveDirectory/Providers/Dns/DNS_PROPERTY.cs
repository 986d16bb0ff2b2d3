/*
 * Five uint header fields, then Data sized by DataLength through SizeIs, then a single byte Name.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_PROPERTY
    {
        public uint DataLength;
        public uint NameLength;
        public uint Flag;
        public uint Version;
        public uint Id;
        [SizeIs("DataLength")] public byte[] Data;
        public byte Name;
    }
}
