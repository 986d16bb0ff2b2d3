/*
 * Holds one performance measurement as public fields: elapsed time, byte and item counts,
 * classification enums, and the path, system and context it applies to; it has no behaviour.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Models
{
    public class PerfCounterData
    {
        public string Name;
        public TimeSpan Elapsed;
        public long BytesProcessed;
        public long ItemsProcessed;
        public performanceCounterClassification CounterType;
        public counterTargetSystemType TargetType;
        public string Path;
        public requestType OperationType;
        public string SystemId;
        public string ContextName;
        public counterProducerType ProducerType;
    }
}
