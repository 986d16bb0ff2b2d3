/*
 * Agent action configuration with an auto-selection flag and a custom list of DNS forwarder
 * address strings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class dnsForwardersActionConfig : agentActionConfig
    {
        public dnsForwardersActionConfig() { objectType = "cyverex.graph.dnsForwardersActionConfig"; }
        
        /// <summary>Gets or sets the dnsForwardersAutoSelection.</summary>
        public bool dnsForwardersAutoSelection { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the customDnsForwarders.</summary>
        public string[] customDnsForwarders { 
            // Stored independently of dnsForwardersAutoSelection; this class neither clears nor
            // checks the list when auto-selection is true.
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
    }
}
