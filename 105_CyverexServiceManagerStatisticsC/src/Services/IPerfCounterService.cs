/*
 * Contract for creating performance counters and reading their accumulated data. The general
 * Create takes classification, target system, name, path, request type, severity (informational by
 * default) and processed items. Narrower factories cover policies, request processing (debug by
 * default), clients and storage. Total and context counters come back as performanceCounterData,
 * with chosen counter types excluded, and context counters can also be dumped as a string.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
    public interface IPerfCounterService
    {
        IPerfCounter Create(performanceCounterClassification counterType,
            counterTargetSystemType targetType, string counterName, string path, requestType operationType,
            severity severity = severity.informational, int processedItems = 0);

        IPerfCounter CreatePolicyCounter(string policyName, string path, requestType operationType);

        IPerfCounter CreateRequestProcessingCounter(string componentName, string path, requestType operationType,
            int processedItems = 0, severity severity = severity.debug);

        IPerfCounter CreateClientCounter(string address, string path, requestType operationType);

        IPerfCounter CreateStorageCounter(string targetName, requestType operationType);

        IEnumerable<performanceCounterData> GetTotalCounters(params performanceCounterType[] excluded);

        IEnumerable<performanceCounterData> GetContextCounters(params performanceCounterType[] excluded);

        /// <summary>
        /// This overload reads the counters of a given context id rather than the current context.
        /// </summary>
        IEnumerable<performanceCounterData> GetContextCounters(string contextId, params performanceCounterType[] excluded);
        void Reset();

        string DumpContextCounters(params performanceCounterType[] excluded);
    }
}
