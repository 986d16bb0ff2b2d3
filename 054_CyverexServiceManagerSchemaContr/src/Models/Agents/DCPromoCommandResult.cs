/*
 * Result type whose constructor sets objectType. Its only property wraps a dcPromoResult
 * referenced by full path from Models.Agent.Forest, a different namespace from this one's
 * Models.Agents.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class dcPromoCommandResult : forestAgentCommandResult
    {
        public dcPromoCommandResult()
        {
            objectType = "cyverex.graph.dcPromoCommandResult";
        }

        public Models.Agent.Forest.dcPromoResult? dcPromoResult
        {
            get => GetMember<Models.Agent.Forest.dcPromoResult?>();
            set => SetMember(value);
        }
    }
}
