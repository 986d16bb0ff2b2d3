/*
 * forestRecoveryActionConfig subtype that keeps all its recovery settings and only replaces the
 * graph type name after the base constructor runs.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class standbyForestRecoveryActionConfig : forestRecoveryActionConfig
    {
        public standbyForestRecoveryActionConfig() { objectType = "cyverex.graph.standbyForestRecoveryActionConfig"; }
    }
}
