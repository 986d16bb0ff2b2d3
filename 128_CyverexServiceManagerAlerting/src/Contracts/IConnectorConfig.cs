using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    /// <summary>
    /// Shared configuration contract for connectors.
    /// </summary>
    public interface IConnectorConfig
    {
        /// <summary>
        /// True once initialisation has completed.
        /// </summary>
        bool Initialized { get; }

        alertConnector Settings { get; }

        Task<bool> InitAsync();

        /// <summary>
        /// Checks whether the connector can be used for sending messages.
        /// </summary>
        Task CheckAsync();

        /// <summary>
        /// Automatically configures the connector.
        /// </summary>
        Task AutoConfigureAsync();
    }
}
