/*
 * Declares a single mapping from a bpaResult to an EventLogId that stands as its severity.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IBpaSeverityMapper
{
    EventLogId GetSeverity(bpaResult bpaResult);
}
