/*
 * Agent action configuration naming one storage by soft link; the member name storage matches the
 * localStorageInfo member in storageInfoActionResult.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class storageInfoActionConfig : agentActionConfig
    {
        public storageInfoActionConfig() { objectType = "cyverex.graph.storageInfoActionConfig"; }
        
        /// <summary>Gets or sets the storage.</summary>
        public softLink storage { 
            get { return GetMember<softLink>(); }
            set { SetMember(value); }
        }
    }
}
