/*
 * Extends IConnectorConfig with read-only SMTP delivery settings: recipients, sender, server,
 * port, SSL flag, timeout and a NetworkCredential for login.
 */
using System.Net;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface ISmtpConnectorConfig : IConnectorConfig
    {
        IEnumerable<string> Recipients { get; }
        string Sender { get; }
        string Server { get; }
        NetworkCredential Credential { get; }
        int Port { get; }
        bool UseSSL { get; }
        int Timeout { get; }
    }
}
