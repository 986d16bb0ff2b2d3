/*
 * Agent action configuration holding a string array of DNS client server addresses; the strings
 * are stored as given, with no address parsing in this class.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class networkAdapterActionConfig : agentActionConfig
    {
        public networkAdapterActionConfig() { objectType = "cyverex.graph.networkAdapterActionConfig"; }

        /// <summary>Gets or sets the dnsClientServerAddresses.</summary>
        public string[] dnsClientServerAddresses { 
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
    }
}
