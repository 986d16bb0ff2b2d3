/*
 * Adds directory fields to the Azure unified event. Actor and Target are each an array of
 * identity-type pairs, and each has its own context id; IP address and system ids sit alongside
 * them.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class AzureDirectoryEvent : AzureBaseUnifiedEvent
    {
        public IdentityTypeValuePair[] Actor { get; set; }

        public string ActorContextId { get; set; }

        public string ActorIpAddress { get; set; }

        public string InterSystemsId { get; set; }

        public string IntraSystemId { get; set; }

        public string SupportTicketId { get; set; }

        public IdentityTypeValuePair[] Target { get; set; }

        public string TargetContextId { get; set; }
    }

}
