/*
 * An IPv4 address as uint, a protocol byte and a 128-byte Services array.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_RECORD_WKS
    {
        public uint IPAddress;
        public byte Protocol;
        [SizeIs(128)] public byte[] Services;
    }
}
