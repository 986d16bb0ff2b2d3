/*
 * Agent action configuration holding an array of dnsZoneDelegation entries in the inherited member
 * store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class dnsDelegationActionConfig : agentActionConfig
    {
        public dnsDelegationActionConfig() { objectType = "cyverex.graph.dnsDelegationActionConfig"; }
        
        /// <summary>Gets or sets the customDnsZoneDelegations.</summary>

        public dnsZoneDelegation[] customDnsZoneDelegations { 
            // Uses an explicit member key equal to the property name; the getter and setter must
            // keep the same literal so both address one member.
            get { return GetMember<dnsZoneDelegation[]>("customDnsZoneDelegations"); }
            set { SetMember(value, "customDnsZoneDelegations"); }
        }
    }
}
