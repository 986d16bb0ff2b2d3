using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    /// <summary>
    /// Sends mail through the Exchange Online service on behalf of the given sender.
    /// </summary>
    public interface IExchangeOnlineClient
    {
        /// <param name="sender">The sender of the e-mail.</param>
        /// <param name="recipients">The recipients.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="severity">The importance of the message.</param>
        Task SendAsync(GraphObject sender, IEnumerable<string> recipients, string subject, string body, severity severity);

        /// <param name="sender">The sender of the e-mail.</param>
        /// <param name="recipients">The recipients.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="attachments">The attachments to send.</param>
        /// <param name="severity">The importance of the message.</param>
        Task SendAsync(GraphObject sender, IEnumerable<string> recipients, string subject, string body, attachment[] attachments, severity severity);
    }
}
