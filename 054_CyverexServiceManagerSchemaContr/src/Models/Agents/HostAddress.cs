/*
 * Pairs a host name with an IP address. dnsCleanupCommand uses an array of these for
 * restoredControllers.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class hostAddress : GraphObject
    {
        public string? hostName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? ipAddress
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
