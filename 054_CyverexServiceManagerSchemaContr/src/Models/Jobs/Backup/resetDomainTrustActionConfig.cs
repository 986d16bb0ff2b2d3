/*
 * Agent action configuration holding an array of accountPassword entries for domain trusts, with
 * no attribute on the property itself.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class resetDomainTrustActionConfig : agentActionConfig
    {
        public resetDomainTrustActionConfig() { objectType = "cyverex.graph.resetDomainTrustActionConfig"; }
        
        /// <summary>Gets or sets the trustPasswords.</summary>
        public accountPassword[] trustPasswords { 
            get { return GetMember<accountPassword[]>(); }
            set { SetMember(value); }
        }
    }
}
