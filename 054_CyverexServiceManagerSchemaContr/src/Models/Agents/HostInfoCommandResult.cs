/*
 * Result wrapper whose constructor sets objectType. Its hostInfo property holds a hostInfo object
 * from the Models.ForestRecovery namespace, referenced by full path.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class hostInfoCommandResult : forestAgentCommandResult
    {
        public hostInfoCommandResult()
        {
            objectType = "cyverex.graph.hostInfoCommandResult";
        }

        public Models.ForestRecovery.hostInfo? hostInfo
        {
            get => GetMember<Models.ForestRecovery.hostInfo?>();
            set => SetMember(value);
        }
    }
}
