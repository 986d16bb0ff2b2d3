/*
 * Result reporting one LocationAccessResult per location; the constructor replaces the base
 * @odata.type value so the serialized JSON names this subtype.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class AccessStoragesCommandResult : AgentCommandResult
    {
        public AccessStoragesCommandResult()
        {
            this.odataType = "#cyverex.graph.accessStoragesCommandResult";
        }

        public LocationAccessResult[] locations { get; set; }
    }
}
