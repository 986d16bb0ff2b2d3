/*
 * Formats and aggregates job statistics counters. ToText joins counters as name: value pairs
 * separated by semicolons, and GroupCounters merges counters that share a name. ToSummary adds up
 * per-item outcome counts into one executionResultStats.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using MoreLinq.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Jobs.Contracts.Extensions
{
	public static class StatsExtension
	{
		public static string ToText(this IEnumerable<statsCounter> counters)
		{
			if (counters == null || !counters.Any())
				return null;
			else
			{
				return string.Join("; ", counters.Select(item =>
				{
					if (item is integerStatsCounter)
					{
						return $"{item.name}: {item.Get("value")}";
					}

					if (item is timeStatsCounter && item.Get("value") is TimeSpan span)
					{
						return $"{item.name}: {span.TrimMilliseconds()}";
					}

					if (item is textStatsCounter)
					{
						return $"{item.name}: {item.Get("value")}";
					}

					// Counters matching no branch give an empty string, which still appears as an
					// entry between separators.
					return string.Empty;
				}));
			}
		}

		public static statsCounter[] GroupCounters(this IEnumerable<statsCounter> counters, bool numbersOnly)
		{
			if (counters == null || !counters.Any())
			{
				// Empty or null input gives an empty array, never null, so callers can test the
				// result with Any().
				return Array.Empty<statsCounter>();
			}

			var ret = new List<statsCounter>();

			// Group by name
			foreach (var counterGroup in counters.GroupBy(item => item.name))
			{
				// Assert the same type
				if (counterGroup.Select(item => item.GetType()).Distinct().Count() > 1)
				{
					continue;
				}

				// With numbersOnly true only integer counters are kept and time and text groups
				// are skipped; for example, two integer counters named rows with 3 and 4 become
				// one rows counter of 7.
				if ((counterGroup.First() as dynamic) is integerStatsCounter intStat)
				{
					var g = counterGroup.OfType<integerStatsCounter>();
					ret.Add(new integerStatsCounter()
					{
						name = counterGroup.Key,
						value = g.Sum(item => item.value)
					});
				}
				else if (!numbersOnly && (counterGroup.First() as dynamic) is timeStatsCounter timeStat)
				{
					var g = counterGroup.OfType<timeStatsCounter>();
					// Durations are summed as ticks, so 1.5 s plus 2 s yields a single 3.5 s
					// counter.
					ret.Add(new timeStatsCounter()
					{
						name = counterGroup.Key,
						value = new TimeSpan(g.Sum(item => item.value.Ticks))
					});
				}
				else if (!numbersOnly && (counterGroup.First() as dynamic) is textStatsCounter textStat)
				{
					var g = counterGroup.OfType<textStatsCounter>();
					// Text values are joined with "; " in their input order.
					ret.Add(new textStatsCounter()
					{
						name = counterGroup.Key,
						value = string.Join("; ", g.Select(c => c.value))
					});
				}
			}

			return ret.ToArray();
		}

		public static executionResultStats ToSummary(this IEnumerable<executionResultStatsElement> execStatsItems)
		{
			// Null input returns null, while an empty sequence returns a summary whose four counts
			// are all zero.
			executionResultStats result = null;
			if (execStatsItems != null)
			{
				result = new executionResultStats();
				execStatsItems.ForEach(c =>
				{
					result.cancellationCount += c.cancellationCount;
					result.failureCount += c.failureCount;
					result.warningCount += c.warningCount;
					result.successCount += c.successCount;
				});
			}

			return result;
		}
	}
}
