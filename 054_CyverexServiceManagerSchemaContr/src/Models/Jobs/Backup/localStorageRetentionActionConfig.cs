/*
 * Agent action configuration holding an array of storage soft links in the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class localStorageRetentionActionConfig : agentActionConfig
    {
        public localStorageRetentionActionConfig() { objectType = "cyverex.graph.localStorageRetentionActionConfig"; }
        
        /// <summary>Gets or sets the storages.</summary>
        public softLink[] storages { 
            // Named storages like the array in localStorageRetentionActionResult, but here the
            // entries are links rather than localStorageInfo values.
            get { return GetMember<softLink[]>(); }
            set { SetMember(value); }
        }
    }
}
