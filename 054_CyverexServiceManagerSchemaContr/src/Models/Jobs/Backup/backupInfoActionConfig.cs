/*
 * Agent action configuration that points at a single backup set through a soft link held in the
 * inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class backupInfoActionConfig : agentActionConfig
    {
        public backupInfoActionConfig() { objectType = "cyverex.graph.backupInfoActionConfig"; }
        
        /// <summary>Gets or sets the backupSet.</summary>
        public softLink backupSet { 
            // A single link rather than an array as in the storage actions, so it holds at most
            // one backup set.
            get { return GetMember<softLink>(); }
            set { SetMember(value); }
        }
    }
}
