/*
 * Agent action configuration with one optional 64-bit increment value.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class raiseRidPoolActionConfig : agentActionConfig
    {
        public raiseRidPoolActionConfig() { objectType = "cyverex.graph.raiseRidPoolActionConfig"; }
        
        /// <summary>Gets or sets the ridIncrementValue.</summary>
        public long? ridIncrementValue { 
            // A nullable long, so null stays distinct from zero, and values above int.MaxValue can
            // be held.
            get { return GetMember<long?>(); }
            set { SetMember(value); }
        }
    }
}
