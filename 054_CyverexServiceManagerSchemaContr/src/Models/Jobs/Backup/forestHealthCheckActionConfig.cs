/*
 * Workflow-level configuration, based on actionConfig, that holds an array of selected
 * healthCheckTest values.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class forestHealthCheckActionConfig : actionConfig
    {
        public forestHealthCheckActionConfig() { objectType = "cyverex.graph.forestHealthCheckActionConfig"; }

        /// <summary>Gets or sets the selectedTests.</summary>
        public healthCheckTest[] selectedTests { 
            // No check in this class rejects a null, empty or repeated selection.
            get { return GetMember<healthCheckTest[]>(); }
            set { SetMember(value); }
        }
    }
}
