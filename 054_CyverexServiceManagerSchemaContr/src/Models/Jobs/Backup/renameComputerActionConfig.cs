/*
 * Agent action configuration with a single computerName string; this class makes no length or
 * character checks on it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class renameComputerActionConfig : agentActionConfig
    {
        public renameComputerActionConfig() { objectType = "cyverex.graph.renameComputerActionConfig"; }

        /// <summary>Gets or sets the computerName.</summary>
        public string computerName { 
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
