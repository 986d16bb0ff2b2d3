/*
 * Helpers over job instance graph objects. They merge the stats counters reported by action
 * results, measure how long a run took, decide whether a failed run record can be reused, build a
 * cancellation error, and map rule priority to a Hangfire queue name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs
{
    internal static class JobExtension
    {
        /// <summary>
        /// Returns null when the instance or its actionResults is missing. Otherwise results
        /// without stats are skipped, and all remaining counters are merged by GroupCounters.
        /// </summary>
        internal static statsCounter[] GetJobInstanceStats(this GraphObject jobInstance, bool numbersOnly)
        {
            if (jobInstance == null)
                return null;

            var actionResults = jobInstance.Get<IEnumerable<actionResult>>("actionResults");
            if (actionResults == null)
                return null;

            return actionResults.Where(item => item.stats != null)
                .SelectMany(item => item.stats)
                .GroupCounters(numbersOnly);
        }

        internal static statsCounter[] GetJobInstancesStats(this IEnumerable<GraphObject> jobInstance, bool numbersOnly)
        {
            if (jobInstance == null)
                return null;

            // Across many instances, a missing actionResults list counts as empty and null results
            // are dropped, so one bare instance does not null the whole total.
            var actionResults = jobInstance.SelectMany(a => a.Get<IEnumerable<actionResult>>("actionResults") ?? Enumerable.Empty<actionResult>()).Where(a => a != null);
            if (actionResults == null)
                return null;

            return actionResults.Where(item => item.stats != null)
                .SelectMany(item => item.stats)
                .GroupCounters(numbersOnly);
        }

        /// <summary>
        /// Returns null with no start time. Without a stop time, a running record with no result is
        /// measured up to now. Any other record uses lastModifiedDateTime if it is later than the
        /// start, and otherwise gives zero. For example, a failed record started at 10:00, not
        /// stopped and last modified at 10:05 gives 5 minutes.
        /// </summary>
        internal static TimeSpan? GetRecordDuration(this GraphObject jobInstance)
        {
            var started = jobInstance.Get("startedDateTime");
            var ended = jobInstance.Get("stoppedDateTime");

            if (started == null)
                return null;

            var start = ((DateTimeOffset)started).DateTime;
            var end = start;

            if (ended == null)
            {
                var state = jobInstance.Get("executionState", executionState.none);
                var result = jobInstance.Get("executionResult", executionResult.none);

                if (state == executionState.running && result == executionResult.none)
                    end = DateTime.UtcNow;
                else
                {
                    var lastModified = jobInstance.Get("lastModifiedDateTime", start);

                    if (lastModified > start)
                        end = lastModified;
                }
            }
            else
            {
                end = ((DateTimeOffset)ended).DateTime;
            }

            return end - start;
        }

        /// <summary>
        /// Unlike GetRecordDuration, this returns null unless both the start and stop times are
        /// set.
        /// </summary>
        internal static TimeSpan? GetCompletedJobInstanceDuration(this GraphObject jobInstance)
        {
            var started = jobInstance.Get("startedDateTime");
            var ended = jobInstance.Get("stoppedDateTime");

            if (started == null || ended == null)
                return null;

            var start = ((DateTimeOffset)started).DateTime;

            return ((DateTimeOffset)ended).DateTime - start;
        }

        /// <summary>
        /// Only an idle run that ended in failure or warning is reusable. Null records and all
        /// other results give false.
        /// </summary>
        internal static bool IsReusable(this executionRecord instance)
        {
            if (instance != null)
            {
                if (instance.executionResult == executionResult.failure ||
                    instance.executionResult == executionResult.warning)
                {
                    return instance.idleRun;
                }
            }

            return false;
        }

        internal static executionError[] CreateCancellationError()
        {
            var e = new OperationCanceledException();
            return new[] { e.ToExecutionError() };
        }

        internal static string GetQueue(this rulePriority priority)
        {
            // High priority goes to queue1, low to queue3 and every other priority to queue2, all
            // among the queues the server is started with.
            if (priority == rulePriority.high)
                return "queue1";
            else if (priority == rulePriority.low)
                return "queue3";

            return "queue2";
        }
    }
}
