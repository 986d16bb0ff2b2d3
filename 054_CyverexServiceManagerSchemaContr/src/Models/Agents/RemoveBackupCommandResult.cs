/*
 * Result of removing backups. Its constructor sets objectType, and storage returns a
 * localStorageInfo snapshot of the location.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class removeBackupCommandResult : forestAgentCommandResult
    {
        public removeBackupCommandResult()
        {
            objectType = "cyverex.graph.removeBackupCommandResult";
        }

        public localStorageInfo? storage
        {
            get => GetMember<localStorageInfo?>();
            set => SetMember(value);
        }
    }
}
