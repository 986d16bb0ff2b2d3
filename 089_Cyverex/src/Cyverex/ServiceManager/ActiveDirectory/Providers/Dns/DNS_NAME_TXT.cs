/*
 * Wraps an array of DNS_NAME strings with no count field or SizeIs mark.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct DNS_NAME_TXT
    {
        public DNS_NAME[] Strings;
    }
}
