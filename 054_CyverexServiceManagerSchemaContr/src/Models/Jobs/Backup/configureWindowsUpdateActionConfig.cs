/*
 * Agent action configuration holding one optional windowsUpdateState value in the inherited member
 * store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class configureWindowsUpdateActionConfig : agentActionConfig
    {
        public configureWindowsUpdateActionConfig() { objectType = "cyverex.graph.configureWindowsUpdateActionConfig"; }
        
        /// <summary>Gets or sets the windowsUpdateState.</summary>
        public windowsUpdateState? windowsUpdateState { 
            // Nullable enum, so null is distinct from every state; code reading it has to handle
            // the null case before using Value.
            get { return GetMember<windowsUpdateState?>(); }
            set { SetMember(value); }
        }
    }
}
