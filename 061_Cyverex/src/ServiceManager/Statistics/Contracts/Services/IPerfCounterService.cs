/*
 * Creates IPerfCounter instances described by classification, target system, name, path and
 * request type. Severity and processedItems can be omitted and then default to informational and
 * 0.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
    public interface IPerfCounterService
    {
        IPerfCounter Create(
            performanceCounterClassification counterType,
            counterTargetSystemType targetType,
            string counterName,
            string path,
            requestType operationType,
            severity severity = severity.informational,
            int processedItems = 0);
    }
}
