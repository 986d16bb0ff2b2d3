/*
 * Declares a message-sending connector: its alertConnector settings, an async initialisation that
 * reports success, an initialised check, a test that may send a message, and a send that returns a
 * GraphObject.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IAlertingConnector
    {
        alertConnector Settings { get; }

        Task<bool> InitAsync();

        bool IsInited();

        Task TestAsync(bool sendMessage, GraphObject extraSettings = null);

        Task<GraphObject> SendMessageAsync(string body, string subject, severity severity, GraphObject extraSettings = null);
    }
}
