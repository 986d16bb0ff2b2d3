/*
 * Agent action configuration whose only setting is a plain bool for whether to wait for
 * completion, kept in the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class rebootActionConfig : agentActionConfig
    {
        public rebootActionConfig() { objectType = "cyverex.graph.rebootActionConfig"; }
        
        /// <summary>Gets or sets the waitForCompletion.</summary>
        public bool waitForCompletion { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
