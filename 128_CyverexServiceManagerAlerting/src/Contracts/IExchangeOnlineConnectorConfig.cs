using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    /// <summary>
    /// Exchange Online connector settings: default recipients and sender.
    /// </summary>
    public interface IExchangeOnlineConnectorConfig : IConnectorConfig
    {
        IEnumerable<string> Recipients { get; }
        GraphObject Sender { get; }

        /// <summary>
        /// Gets the name of the service account from connector configuration.
        /// </summary>
        Task<string> GetServiceAccountAsync();
    }
}
