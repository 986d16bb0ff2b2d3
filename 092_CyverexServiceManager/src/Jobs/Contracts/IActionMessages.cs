/*
 * Declares an action's message log: stored messages can be read back, checked for a severity, or
 * reported asynchronously through plain or template-and-arguments overloads.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IActionMessages
    {
        actionMessage[] Get();
        bool HasSeverity(severity severity);

        /// <summary>
        /// Severity defaults to informational when the caller omits it.
        /// </summary>
        Task ReportAsync(string message, severity severity = severity.informational);
        Task ReportAsync(string messageTemplate, params object[] args);
        Task ReportErrorAsync(string messageTemplate, params object[] args);
        Task ReportWarningAsync(string messageTemplate, params object[] args);
    }
}
