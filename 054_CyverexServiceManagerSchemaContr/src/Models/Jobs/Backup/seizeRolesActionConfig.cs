/*
 * Agent action configuration holding roles as a plain string array in the inherited member store,
 * with no check on the strings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class seizeRolesActionConfig : agentActionConfig
    {
        public seizeRolesActionConfig() { objectType = "cyverex.graph.seizeRolesActionConfig"; }

        /// <summary>Gets or sets the roles.</summary>
        public string[] roles { 
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
    }
}
