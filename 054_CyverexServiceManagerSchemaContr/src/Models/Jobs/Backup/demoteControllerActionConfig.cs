/*
 * Agent action configuration carrying a DSRM password plus a domain account name and password;
 * both passwords are marked Encrypted and the domain password also Confidential.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class demoteControllerActionConfig : agentActionConfig
    {
        public demoteControllerActionConfig() { objectType = "cyverex.graph.demoteControllerActionConfig"; }
        
        /// <summary>Gets or sets the dSRMPassword.</summary>
        [Encrypted]
        public string dSRMPassword { 
            // Passes the member key as a literal, so renaming this property leaves the key
            // unchanged; the getter and setter must keep the same string to address one member.
            get { return GetMember<string>("dSRMPassword"); }
            set { SetMember(value, "dSRMPassword"); }
        }

        /// <summary>Gets or sets the domainUserName.</summary>
        public string domainUserName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the domainUserPassword.</summary>
        [Confidential]
        [Encrypted]
        public string domainUserPassword { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
