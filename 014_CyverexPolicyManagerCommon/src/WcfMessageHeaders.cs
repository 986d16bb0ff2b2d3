/*
 * Namespace and name of a custom WCF message header that carries the client IP address.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class WcfMessageHeaders
    {
        public const string Namespace = "ns";
        public const string ClientIpAddress = "client-ip-address";
    }
}
