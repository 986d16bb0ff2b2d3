/*
 * Plain data holder for one performance counter sample: its name, elapsed time, and byte and item
 * counts, plus enum values that classify the counter, its target system, request type and
 * producer.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
	/// <summary>
	/// A Counter performance data model.
	/// </summary>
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
