/*
 * Command carrying the array of backup locations to be accessed.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class AccessStoragesCommand : AgentCommand
    {
        public BackupLocation[] locations { get; set; }
    }
}
