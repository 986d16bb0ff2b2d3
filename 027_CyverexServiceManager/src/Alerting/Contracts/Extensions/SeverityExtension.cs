using Cyverex.ServiceManager.Office365.Contracts.Models.Mail;
using Cyverex.ServiceManager.Schema.Contracts;
using System.Net.Mail;
using SeverityKind = Cyverex.ServiceManager.Schema.Contracts.severity;
using ImportanceKind = Cyverex.ServiceManager.Office365.Contracts.Models.Mail.importance;

namespace Cyverex.ServiceManager.Alerting.Contracts.Extensions
{
    /// <summary>
    /// Maps severity to mail importance and System.Net.Mail priority. Both switches must keep the
    /// same groups so the two mail paths agree.
    /// </summary>
    public static class SeverityExtension
    {
        public static ImportanceKind ToImportance(this SeverityKind severity)
        {
            return severity switch
            {
                SeverityKind.Unknown or SeverityKind.Informational or SeverityKind.Notice or SeverityKind.Audit => ImportanceKind.Normal,
                SeverityKind.Warning or SeverityKind.Error or SeverityKind.Critical or SeverityKind.Emergency => ImportanceKind.High,
                SeverityKind.Monitor or SeverityKind.Resolved => ImportanceKind.Low,
                _ => ImportanceKind.Normal,
            };
        }

        public static MailPriority ToMailPriority(this SeverityKind severity)
        {
            return severity switch
            {
                SeverityKind.Unknown or SeverityKind.Informational or SeverityKind.Notice or SeverityKind.Audit => MailPriority.Normal,
                SeverityKind.Warning or SeverityKind.Error or SeverityKind.Critical or SeverityKind.Emergency => MailPriority.High,
                SeverityKind.Monitor or SeverityKind.Resolved => MailPriority.Low,
                _ => MailPriority.Normal,
            };
        }
    }
}
