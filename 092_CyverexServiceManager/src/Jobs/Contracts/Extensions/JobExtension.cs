/*
 * Reads schedule, run mode and errors from job graph objects. A job counts as continuous when its
 * schedule's object type is cyverex.graph.continuousSchedule. Only a continuousSchedule supplies a
 * next-run delay, and any other schedule gives 0.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts.Extensions
{
	public static class JobExtension
	{
		public static bool IsContinuousJob(this GraphObject job)
		{
			var schedule = job.Get<GraphObject>("schedule");
			return schedule is not null && schedule.GetObjectType() == "cyverex.graph.continuousSchedule";
		}

		public static schedule GetSchedule(this GraphObject job)
		{
			return job.Get<GraphObject>("schedule") as schedule;
		}

		public static int GetExecutionDelay(this GraphObject job)
		{
			return job.Get<schedule>("schedule") is continuousSchedule s
				? s.nextRunDelay
				: 0;
		}

		public static ruleRunMode GetRunMode(this GraphObject record)
		{
			return record.Get<ruleRunMode>("runMode");
		}

		public static bool IsContinuous(this schedule jobSchedule) => jobSchedule?.GetObjectType() == "cyverex.graph.continuousSchedule";

		public static executionError[] GetJobInstanceErrors(this GraphObject jobInstance)
		{
			if (jobInstance is null)
			{
				return null;
			}

			var actionResults = jobInstance.Get<IEnumerable<actionResult>>("actionResults");

			// Errors from all action results are flattened and deduplicated by message, keeping
			// the first of each, while a missing actionResults value gives null.
			var errors = actionResults?.Where(item => item.errors != null).SelectMany(item => item.errors).DistinctBy(item => item.message).ToArray();

			// An empty error array is turned into null so callers have a single case to test.
			return errors is not null && errors.Any() ? errors : null;
		}
	}
}
