/*
 * Command naming a source and a target backup location for a copy.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class BackupCopyCommand : AgentCommand
    {
        public BackupLocation sourceLocation { get; set; }
        public BackupLocation targetLocation {  get; set; }
    }
}
