/*
 * Pairs a sequence of counter data with a flag saying whether it came from the service totals.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Statistics.Policies
{
	internal sealed partial class PerfCountersPolicy
	{
		internal class PerfCounters
		{
			internal IEnumerable<performanceCounterData> Data;

			internal bool Totals;
		}
	}
}
