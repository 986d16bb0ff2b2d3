/*
 * Holds a host's IP settings as two string arrays, its own addresses and its DNS servers, each
 * stored whole in the inherited member store. hostInfo exposes this type as ipConfig.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class ipConfig : GraphObject
    {
        public string[] ipAddresses
        {
            get { return GetMember<string[]>("ipAddresses"); }
            set
            {
                SetMember(value, "ipAddresses");
            }
        }

        public string[] dnsServers
        {
            get { return GetMember<string[]>("dnsServers"); }
            set
            {
                SetMember(value, "dnsServers");
            }
        }
    }
}
