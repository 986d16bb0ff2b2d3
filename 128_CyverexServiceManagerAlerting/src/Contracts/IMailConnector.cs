/*
 * Extends IAlertingConnector with a mail send that takes an explicit sender, a recipient array,
 * subject, body and attachments.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IMailConnector : IAlertingConnector
    {
        Task SendMessageAsync(string sender, string[] recipients, string subject, string body, attachment[] attachments);
    }
}
