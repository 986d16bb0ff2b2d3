/*
 * Command carrying account name and password pairs for trusts.
 */
using Newtonsoft.Json;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class TrustResetCommand : AgentCommand
    {
        public AccountPassword[] trustPasswords { get; set; }
    }
}
