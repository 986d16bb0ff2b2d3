/*
 * Agent action configuration whose single setting is a string array of controller entries, stored
 * in the inherited member store without validation in this class.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class metadataCleanupActionConfig : agentActionConfig
    {
        public metadataCleanupActionConfig() { objectType = "cyverex.graph.metadataCleanupActionConfig"; }

        /// <summary>Gets or sets the removedControllers.</summary>
        public string[] removedControllers { 
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
    }
}
