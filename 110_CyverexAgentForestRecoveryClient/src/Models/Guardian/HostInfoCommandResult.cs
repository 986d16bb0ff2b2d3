/*
 * Result wrapping one HostInfo object, tagged with its own @odata.type value in the constructor.
 */
using Cyverex.Agent.ForestRecovery.Contracts;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class HostInfoCommandResult : AgentCommandResult
    {
        public HostInfoCommandResult()
        {
            this.odataType = "#cyverex.graph.hostInfoCommandResult";
        }
        public HostInfo hostInfo { get; set; }
    }
}
