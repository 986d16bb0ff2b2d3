/*
 * Plain GraphObject record of one DNS delegation. It holds a parent zone name, the child zone
 * name, and a name server with its IP address, all optional strings read and written through
 * GetMember and SetMember.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class dnsZoneDelegation : GraphObject
    {
        public string? zoneName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? childZoneName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? nameServer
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
