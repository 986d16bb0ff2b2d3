/*
 * Agent action configuration with one password for the local controller and an array of
 * accountPassword entries for the other controllers.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class resetComputerPasswordActionConfig : agentActionConfig
    {
        public resetComputerPasswordActionConfig() { objectType = "cyverex.graph.resetComputerPasswordActionConfig"; }
        
        /// <summary>Gets or sets the localControllerPassword.</summary>
        [Confidential]
        [Encrypted]
        public string localControllerPassword { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>Gets or sets the otherControllersPasswords.</summary>
        public accountPassword[] otherControllersPasswords { 
            // This array property carries no Confidential or Encrypted attribute, unlike
            // localControllerPassword above it.
            get { return GetMember<accountPassword[]>(); }
            set { SetMember(value); }
        }
    }
}
