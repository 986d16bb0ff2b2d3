/*
 * Workflow-level configuration, derived from actionConfig rather than agentActionConfig, that
 * names an execution history item, lists controllers by soft link and picks an agent deployment
 * option.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class controllersRecoveryActionConfig : actionConfig
    {
        public controllersRecoveryActionConfig() { objectType = "cyverex.graph.controllersRecoveryActionConfig"; }
        
        /// <summary>Gets or sets the executionHistoryItemName.</summary>

        public string executionHistoryItemName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the controllers.</summary>

        public softLink[] controllers { 
            // No check in this class rejects a null, empty or duplicated controller array.
            get { return GetMember<softLink[]>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the agentDeploymentSetting.</summary>

        public agentDeploymenOption agentDeploymentSetting { 
            // Uses the agentDeploymenOption type as spelled; forestRecoveryActionConfig declares
            // these same three members with the same types.
            get { return GetMember<agentDeploymenOption>(); }
            set { SetMember(value); }
        }
    }
}
