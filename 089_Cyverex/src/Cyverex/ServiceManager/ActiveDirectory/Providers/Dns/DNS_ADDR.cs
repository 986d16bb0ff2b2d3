/*
 * Fixed layout of an address: family, port, IPv4 value, a 16-byte IPv6 array marked SizeIs(16),
 * and trailing padding.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_ADDR
    {
        public ushort AddressFamily;
        public ushort PortNumber;
        public uint IPv4Address;
        [SizeIs(16)] public byte[] IPv6Address;
        public ulong Padding;
    }
}
