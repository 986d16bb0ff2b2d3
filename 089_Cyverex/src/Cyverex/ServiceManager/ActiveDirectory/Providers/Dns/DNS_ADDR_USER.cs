/*
 * Three uint fields followed by a Padding array marked as 20 bytes.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_ADDR_USER
    {
        public uint SockaddrLength;
        public uint SubnetLength;
        public uint Flags;
        [SizeIs(20)] public byte[] Padding;
    }
}
