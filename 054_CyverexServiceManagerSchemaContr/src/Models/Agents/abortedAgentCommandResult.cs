/*
 * Result for a command that was aborted. The constructor replaces the inherited type tag with its
 * own, and the free-text reason is kept through GetMember and SetMember.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class abortedAgentCommandResult : forestAgentCommandResult
    {
        public abortedAgentCommandResult()
        {
            objectType = "cyverex.graph.abortedAgentCommandResult";
        }

        public string reason
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }
}
