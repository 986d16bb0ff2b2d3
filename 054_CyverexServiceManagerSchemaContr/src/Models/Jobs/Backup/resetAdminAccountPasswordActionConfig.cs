/*
 * Agent action configuration carrying an admin user name and a new password, with only the
 * password marked Confidential and Encrypted.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class resetAdminAccountPasswordActionConfig : agentActionConfig
    {
        public resetAdminAccountPasswordActionConfig() { objectType = "cyverex.graph.resetAdminAccountPasswordActionConfig"; }
        
        /// <summary>Gets or sets the newAdminPassword.</summary>
        [Confidential]
        [Encrypted]
        public string newAdminPassword { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
        
        /// <summary>Gets or sets the adminUserName.</summary>
        public string adminUserName { 
            // Carries no attributes, unlike newAdminPassword, so the user name is declared as an
            // ordinary member.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
