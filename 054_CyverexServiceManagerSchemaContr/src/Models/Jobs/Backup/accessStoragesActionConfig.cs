/*
 * Configuration for an agent action that carries a list of storage links and a replication option,
 * both read and written through the inherited GetMember and SetMember accessors.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class accessStoragesActionConfig : agentActionConfig
    {
        /// <summary>
        /// Tags the instance with its graph type name; this body runs after the agentActionConfig
        /// constructor, so it replaces any value the base assigned.
        /// </summary>
        public accessStoragesActionConfig() { objectType = "cyverex.graph.accessStoragesActionConfig"; }
        
        /// <summary>Gets or sets the storages.</summary>
        public softLink[] storages { 
            get { return GetMember<softLink[]>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the replicationOption.</summary>
        public replicationOption replicationOption { 
            get { return GetMember<replicationOption>(); }
            set { SetMember(value); }
        }
    }
}
