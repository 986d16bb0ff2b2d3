/*
 * Adds to the connector settings a recipient address list, a sender graph object and an
 * asynchronous lookup of a service account name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IMailConnectorConfig : IConnectorConfig
    {
        IEnumerable<string> Recipients { get; }

        GraphObject Sender { get; }

        Task<string> GetServiceAccountAsync();
    }
}
