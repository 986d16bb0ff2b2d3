/*
 * Internal result type wrapping a single DCPromoResult value under its own @odata.type tag.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    internal class DCPromoCommandResult : AgentCommandResult
    {
        public DCPromoCommandResult()
        {
            this.odataType = "#cyverex.graph.dcPromoCommandResult";
        }

        public DCPromoResult DCPromoResult { get; set; }
    }
}
