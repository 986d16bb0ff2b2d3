/*
 * Merges several action results into one result of type T, which the job action context allocates.
 * Both public overloads call the same private routine. It picks the overall execution result by
 * precedence, marks the run idle only if every input was idle, and marks it aborted if any input
 * was. It also keeps the first error for each message and groups stats counters by name.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts.Extensions
{
	public static class ActionResultExtension
	{
		public static T ConsolidateResults<T>(this IJobActionContext context, IEnumerable<actionResult> results)
			where T : actionResult, new()
		{
			return Consolidate<T>(context, results);
		}

		public static T ConsolidateResults<T>(this IJobActionContext context, params actionResult[] results)
			where T : actionResult, new()
		{
			return Consolidate<T>(context, results);
		}

		static T Consolidate<T>(IJobActionContext context, IEnumerable<actionResult> results)
			where T : actionResult, new()
		{
			if (results == null || !results.Any())
			{
				// Null or empty input yields null rather than an empty result, so callers must
				// handle a missing consolidated result.
				return null;
			}

			var result = results.Select(c => c.executionResult).ConsolidateResults();
			var idelRun = results.All(c => c.idleRun);
			var abort = results.Any(c => c.ruleExecutionAborted);
			var errors = results.Where(c => c.errors != null)
								.SelectMany(c => c.errors)
								.DistinctBy(c => c.message)
								.ToArray();
			var stats = results.Where(c => c.stats != null)
									.SelectMany(c => c.stats)
									.GroupCounters(numbersOnly: false);

			var ret = context.AllocateResult<T>(result, idelRun, abort);

			if (errors.Any())
			{
				// Errors and stats are set only when something was collected, so they stay at
				// their defaults instead of becoming empty arrays.
				ret.errors = errors;
			}

			if (stats.Any())
			{
				ret.stats = stats;
			}

			return ret;
		}
	}
}
