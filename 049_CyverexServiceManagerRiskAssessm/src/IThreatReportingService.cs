/*
 * Contract for starting the threat reporting job for an initiator.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.RiskAssessment
{
    public interface IThreatReportingService
    {
        Task RunJobAsync(string initiatorId);
    }
}
