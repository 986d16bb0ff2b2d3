/*
 * Result of an agent action that returns an array of backup locations, stored and read through the
 * inherited member accessors.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class accessStoragesActionResult : agentActionResult
    {
        /// <summary>
        /// Sets the graph type name for this result; it overrides any name the base constructor
        /// assigned.
        /// </summary>
        public accessStoragesActionResult() { objectType = "cyverex.graph.accessStoragesActionResult"; }
        
        /// <summary>Gets or sets the locations.</summary>
        public backupLocation[] locations { 
            get { return GetMember<backupLocation[]>(); }
            set { SetMember(value); }
        }
    }
}
