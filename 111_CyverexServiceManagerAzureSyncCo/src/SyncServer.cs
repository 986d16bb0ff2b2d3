/*
 * What GetInstanceAsync returns: the host, its connectors, and a credential kept alongside them.
 */
namespace Cyverex.ServiceManager.AzureSync.Contracts
{
    using System.Net;

    public class SyncServer
    {
        public string Host { get; set; }

        public SyncConnector[] Connectors { get; set; }

        public NetworkCredential Credential { get; set; }
    }
}
