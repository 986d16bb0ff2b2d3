/*
 * Priority, weight and port as ushort values, 0 to 65535, then a DNS_COMPLEX_NAME target.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_RECORD_SRV
    {
        public ushort Priority;
        public ushort Weight;
        public ushort Port;
        public DNS_COMPLEX_NAME NameTarget;
    }
}
