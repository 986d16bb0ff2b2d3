/*
 * Extends the directory event with sign-in fields: application id, client and logon error text.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class AzureStsLogonEvent : AzureDirectoryEvent
    {
        public string ApplicationId { get; set; }

        public string Client { get; set; }
                
        public string LogonError { get; set; }
    }
}
