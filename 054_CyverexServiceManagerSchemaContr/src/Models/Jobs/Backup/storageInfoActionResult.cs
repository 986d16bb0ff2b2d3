/*
 * Agent action result holding a single localStorageInfo under the member name storage, the same
 * name the config class uses for a soft link of another type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class storageInfoActionResult : agentActionResult
    {
        public storageInfoActionResult() { objectType = "cyverex.graph.storageInfoActionResult"; }

        /// <summary>Gets or sets the storage.</summary>
        public localStorageInfo storage { 
            get { return GetMember<localStorageInfo>(); }
            set { SetMember(value); }
        }
    }
}
