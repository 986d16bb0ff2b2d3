/*
 * Declares a mail client that can be checked and can send a message with attachments.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IMailClient
    {
        Task CheckAsync();

        Task SendAsync(string[] recipients, string subject, string body, attachment[] attachments);
    }
}
