/*
 * Agent action configuration holding one recoveryStage value in the inherited member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class waitRecoveryStageActionConfig : agentActionConfig
    {

        public waitRecoveryStageActionConfig() { objectType = "cyverex.graph.waitRecoveryStageActionConfig"; }

        /// <summary>Gets or sets the awaitedStage.</summary>
        public recoveryStage awaitedStage { 
            // A non-nullable enum, so the member always reads as some recoveryStage value and
            // never as null, unlike the nullable enums in other configs.
            get { return GetMember<recoveryStage>(); }
            set { SetMember(value); }
        }
    }
}
