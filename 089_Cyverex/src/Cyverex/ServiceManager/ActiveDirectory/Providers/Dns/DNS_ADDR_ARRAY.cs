/*
 * Address-array header fields followed by AddrArray, whose SizeIs mark names the AddrCount field
 * as its element count, so the two must agree.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_ADDR_ARRAY
    {
        public uint MaxCount;
        public uint AddrCount;
        public uint Tag;
        public ushort Family;
        public ushort WordReserved;
        public uint Flags;
        public uint MatchFlag;
        public uint Reserved1;
        public uint Reserved2;
        [SizeIs("AddrCount")] public _DNS_ADDR_[] AddrArray;
    }
}
