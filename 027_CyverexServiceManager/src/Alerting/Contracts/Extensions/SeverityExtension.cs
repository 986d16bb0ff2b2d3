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
                SeverityKind.none or SeverityKind.debug or SeverityKind.informational => ImportanceKind.normal,
                SeverityKind.warning or SeverityKind.error or SeverityKind.critical or SeverityKind.high => ImportanceKind.high,
                SeverityKind.success => ImportanceKind.low,
                _ => ImportanceKind.normal,
            };
        }

        public static MailPriority ToMailPriority(this SeverityKind severity)
        {
            return severity switch
            {
                SeverityKind.none or SeverityKind.debug or SeverityKind.informational => MailPriority.Normal,
                SeverityKind.warning or SeverityKind.error or SeverityKind.critical or SeverityKind.high => MailPriority.High,
                SeverityKind.success => MailPriority.Low,
                _ => MailPriority.Normal,
            };
        }
    }
}
