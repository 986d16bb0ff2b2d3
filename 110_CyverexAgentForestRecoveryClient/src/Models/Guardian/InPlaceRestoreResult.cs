/*
 * Result that adds no fields; only its @odata.type tag differs from the base.
 */
namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class InPlaceRestoreResult : AgentCommandResult
    {
        public InPlaceRestoreResult()
        {
            this.odataType = "#cyverex.graph.inPlaceRestoreCommandResult";
        }
    }
}
