using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using System.Net;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    /// <summary>
    /// Sends mail over SMTP with explicit server and login details per call.
    /// </summary>
    public interface ISmtpMessageClient
    {
        /// <param name="server">The name of the SMTP server.</param>
        /// <param name="port">The port to use.</param>
        /// <param name="useSsl">Indicates whether SSL mode is enabled on the server.</param>
        /// <param name="timeoutSeconds">The timeout in seconds.</param>
        /// <param name="credentials">The credentials to login to the server.</param>
        /// <param name="sender">The sender of the e-mail.</param>
        /// <param name="recipients">The recipients.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="severity">The importance of the message.</param>
        Task SendAsync(string server, int port, bool useSsl, int timeoutSeconds, NetworkCredential credentials, string sender, IEnumerable<string> recipients, string subject, string body, severity severity);

        /// <param name="server">The name of the SMTP server.</param>
        /// <param name="port">The port to use.</param>
        /// <param name="useSsl">Indicates whether SSL mode is enabled on the server.</param>
        /// <param name="timeoutSeconds">The timeout in seconds.</param>
        /// <param name="credentials">The credentials to login to the server.</param>
        /// <param name="sender">The sender of the e-mail.</param>
        /// <param name="recipients">The recipients.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="attachments">The attachments to send.</param>
        /// <param name="severity">The importance of the message.</param>
        Task SendAsync(string server, int port, bool useSsl, int timeoutSeconds, NetworkCredential credentials, string sender, IEnumerable<string> recipients, string subject, string body, attachment[] attachments, severity severity);
    }
}
