/*
 * Declares lookup of alerting connectors by id or soft link, typed through a generic parameter
 * that must be a class implementing IAlertingConnector, plus mail connector retrieval, testing,
 * reset and default selection.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IConnectorService
    {
        Task<T> GetAsync<T>(string connectorId) where T : class, IAlertingConnector;

        Task<T> GetAsync<T>(softLink connectorLink) where T : class, IAlertingConnector;

        Task<IMailConnector> GetMailConnectorAsync(softLink connectorLink = null);

        Task TestAsync(string connectorId, bool sendMessage, alertConnector extraSettings = null);

        Task TestAsync(alertConnector settings);

        Task ResetAsync(string connectorId);

        Task SetDefaultAsync(string connectorId);
    }
}
