/*
 * Result for the storage-access command. It reports outcomes as a Required array of
 * locationAccessResult items, and the constructor replaces the base type tag with its own.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class accessStoragesCommandResult : forestAgentCommandResult
    {
        public accessStoragesCommandResult()
        {
            objectType = "cyverex.graph.accessStoragesCommandResult";
        }

        [Required]
        public locationAccessResult[] locations
        {
            get { return GetMember<locationAccessResult[]>(); }
            set { SetMember(value); }
        }
    }
}
