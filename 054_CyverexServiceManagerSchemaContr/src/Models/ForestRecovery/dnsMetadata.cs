/*
 * Groups a host's DNS configuration: forwarder addresses as strings, plus arrays of dnsZone and
 * dnsDelegation objects, each array stored whole under its own key. hostInfo refers to this type
 * through its dnsMetadata property.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery
{
    public class dnsMetadata : GraphObject
    {
        public string[] forwarders
        {
            get { return GetMember<string[]>("forwarders"); }
            set
            {
                SetMember(value, "forwarders");
            }
        }

        public dnsZone[] zones
        {
            get { return GetMember<dnsZone[]>("zones"); }
            set
            {
                SetMember(value, "zones");
            }
        }

        public dnsDelegation[] delegations
        {
            get { return GetMember<dnsDelegation[]>("delegations"); }
            set
            {
                SetMember(value, "delegations");
            }
        }
    }
}
