/*
 * Agent action configuration with two plain bool flags, install and reboot, both kept in the
 * inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class ensureBitLockerActionConfig : agentActionConfig
    {
        public ensureBitLockerActionConfig() { objectType = "cyverex.graph.ensureBitLockerActionConfig"; }
        
        /// <summary>Gets or sets the install.</summary>
        public bool install { 
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the reboot.</summary>
        public bool reboot { 
            // Independent of install; the class allows all four true and false combinations.
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    }
}
