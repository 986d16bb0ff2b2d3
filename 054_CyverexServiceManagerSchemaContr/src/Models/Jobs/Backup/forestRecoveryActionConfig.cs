/*
 * Workflow-level recovery configuration derived from actionConfig: an execution history item name,
 * controller soft links, an agent deployment option, and three bool switches for NetBIOS, LLMNR
 * and automatic DNS forwarder selection. standbyForestRecoveryActionConfig inherits all of these
 * members and changes only the graph type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class forestRecoveryActionConfig : actionConfig
    {
        /// <summary>
        /// A subclass constructor body runs after this one, so standbyForestRecoveryActionConfig
        /// ends up with its own type name rather than this one.
        /// </summary>
        public forestRecoveryActionConfig() { objectType = "cyverex.graph.forestRecoveryActionConfig"; }
        
        /// <summary>Gets or sets the executionHistoryItemName.</summary>
        public string executionHistoryItemName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the controllers.</summary>
        public softLink[] controllers { 
            get { return GetMember<softLink[]>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the agentDeploymentSetting.</summary>
        public agentDeploymenOption agentDeploymentSetting { 
            get { return GetMember<agentDeploymenOption>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the disableNetBIOSProtocol.</summary>
        public bool disableNetBIOSProtocol { 
            // These three switches are plain bools, so each is only true or false, with no unset
            // state like the nullable members in other configs.
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the disableLLMNRProtocol.</summary>
        public bool disableLLMNRProtocol { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the selectDnsForwardersAutomatically.</summary>
        public bool selectDnsForwardersAutomatically { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
