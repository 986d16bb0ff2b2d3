/*
 * Pairs a DNS_ADDR with a DNS_ADDR_USER; DNS_ADDR_ARRAY holds these as elements.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct _DNS_ADDR_
    {
        public DNS_ADDR MaxSa;
        public DNS_ADDR_USER DnsAddrUserDword;
    }
}
