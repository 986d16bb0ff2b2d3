/*
 * Agent action result holding an array of localStorageInfo entries under the member name storages,
 * the same name the config class uses for soft links.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class localStorageRetentionActionResult : agentActionResult
    {
        public localStorageRetentionActionResult() { objectType = "cyverex.graph.localStorageRetentionActionResult"; }
        
        /// <summary>Gets or sets the storages.</summary>
        public localStorageInfo[] storages { 
            get { return GetMember<localStorageInfo[]>(); }
            set { SetMember(value); }
        }
    }
}
