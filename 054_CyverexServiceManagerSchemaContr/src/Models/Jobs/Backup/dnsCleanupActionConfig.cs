/*
 * Agent action configuration listing DNS names and addresses as two independent string arrays in
 * the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class dnsCleanupActionConfig : agentActionConfig
    {
        public dnsCleanupActionConfig() { objectType = "cyverex.graph.dnsCleanupActionConfig"; }

        /// <summary>Gets or sets the removedNames.</summary>
        public string[] removedNames { 
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the removedAddresses.</summary>
        public string[] removedAddresses { 
            // Kept separate from removedNames; nothing here pairs entries by index or requires the
            // two arrays to have equal length.
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
    }
}
