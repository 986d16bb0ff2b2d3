/*
 * Adds account logon fields to the Azure unified event: application, client, numeric login status
 * and user domain.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class AzureDirectoryAccountLogonEvent : AzureBaseUnifiedEvent
    {
        public string Application { get; set; }

        public string Client { get; set; }

        public int LoginStatus { get; set; }

        public string UserDomain { get; set; }
    }
}
