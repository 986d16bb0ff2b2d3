/*
 * A ushort priority followed by a DNS_COMPLEX_NAME target.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_RECORD_MX
    {
        public ushort Priority;
        public DNS_COMPLEX_NAME NameTarget;
    }
}
