/*
 * Declares how alerts are assembled from severity, subject, message and action text, either as a
 * caller-chosen alert type or as a risk alert result.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IAlertBuilder
    {
        /// <summary>
        /// The alert, new() constraint lets an implementation instantiate whichever alert subtype
        /// the caller names.
        /// </summary>
        Task<T> BuildAlertAsync<T>(
            severity severity,
            string subject,
            string message,
            string action,
            string correlationPattern = null,
            IVariables variables = null) where T : alert, new();

        Task<RiskAlertResult> BuildRiskAlertAsync(
            severity severity,
            string subject,
            string message,
            string action,
            string correlationPattern = null,
            IVariables variables = null,
            IEnumerable<evidenceDescriptor> evidence = null);
    }
}
