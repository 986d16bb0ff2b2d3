/*
 * Agent action configuration with one krbtgt password string, marked both Confidential and
 * Encrypted and stored through the inherited member accessors.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class resetKrbtgtPasswordActionConfig : agentActionConfig
    {
        public resetKrbtgtPasswordActionConfig() { objectType = "cyverex.graph.resetKrbtgtPasswordActionConfig"; }
        
        /// <summary>Gets or sets the krbtgtPassword.</summary>
        [Confidential]
        [Encrypted]
        public string krbtgtPassword { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
