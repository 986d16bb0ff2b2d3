/*
 * Agent action configuration holding roles as a plain string array; seizeRolesActionConfig has the
 * same shape, and neither restricts the strings.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class restartADServicesActionConfig : agentActionConfig
    {
        public restartADServicesActionConfig() { objectType = "cyverex.graph.restartADServicesActionConfig"; }

        /// <summary>Gets or sets the roles.</summary>
        public string[] roles { 
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }
    }
}
