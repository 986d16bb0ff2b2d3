/*
 * Tracks which native Hangfire jobs are running for each recurring job id by combining two
 * sources: the Hangfire monitoring API's processing list and an in-memory registry of native ids
 * kept by SetRunningJobId and RemoveRunningJobId. Callers register a native id when a run starts
 * and remove it when the run ends. Once the last id for a recurring job is removed, its tracker
 * moves to a history dictionary. Queries read storage first and then the registry under a lock on
 * runningJobs. Storage lookups are tried up to three times with a 10 ms pause, and each failure is
 * logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Hangfire;
using Hangfire.States;
using Hangfire.Storage.Monitoring;
using log4net;

namespace Cyverex.ServiceManager.Jobs
{
    public class JobMonitoring : IJobMonitoring
    {
        private readonly ILog logger;
        private readonly IJobDataService dataService;
        /// <summary>
        /// Trackers for recurring jobs that have at least one registered native id. Every read and
        /// write takes a lock on this dictionary, so changes to a tracker's NativeIds are
        /// serialized as well.
        /// </summary>
        private readonly ConcurrentDictionary<string, JobTracker> runningJobs = new();
        /// <summary>
        /// Holds the last deallocated tracker per recurring job and is replaced each time a job's
        /// final native id is removed. Here it is read only for the "Previous" value in the
        /// deallocation log line.
        /// </summary>
        private readonly ConcurrentDictionary<string, JobTracker> jobExecutionHistory = new();

        public JobMonitoring(ILog logger, IJobDataService dataService)
        {
            this.logger = logger;
            this.dataService = dataService;
        }

        /// <summary>
        /// Passing a limit of 1 lets the storage scan stop at the first match. Only when storage
        /// reports nothing does the in-memory registry decide the answer.
        /// </summary>
        public bool IsRecurringJobRunning(string recurringJobId)
        {
            var list = GetProcessingJobIds(recurringJobId, 1);

            if (list.Any())
            {
                return true;
            }

            lock (runningJobs)
            {
                if (runningJobs.TryGetValue(recurringJobId, out var job))
                {
                    return job.NativeIds.Any();
                }
                return false;
            }
        }

        /// <summary>
        /// Consults only the in-memory registry, not storage. For each registered native id it
        /// reads the JobInstanceId stored in that job's data and compares it with instanceId.
        /// </summary>
        public bool IsJobInstanceRunning(string recurringJobId, string instanceId)
        {
            lock (runningJobs)
            {
                if (runningJobs.TryGetValue(recurringJobId, out var job))
                {
                    if (job.NativeIds.Any())
                    {
                        foreach (var item in job.NativeIds)
                        {
                            if (dataService.GetJobData<string>(item, JobDataKey.JobInstanceId).Is(instanceId))
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the union of storage and registry ids with duplicates removed. The mismatch is
        /// logged at Error level, but only while debug logging is on. Example: storage reports 2
        /// ids and the registry holds one of them plus another, so Native is 2, Total is 3, and the
        /// line is logged.
        /// </summary>
        public IEnumerable<string> GetRunningIds(string recurringJobId)
        {
            var list = GetProcessingJobIds(recurringJobId, int.MaxValue);

            lock (runningJobs)
            {
                if (runningJobs.TryGetValue(recurringJobId, out var job)
                    && job.NativeIds.Any())
                {
                    var count = list.Count();
                    list = list.Concat(job.NativeIds).Distinct().ToArray();

                    if (logger.IsDebugEnabled)
                    {
                        if (count != list.Count())
                        {
                            logger.Error($"Job running IDs differ. JobId: {recurringJobId} Native: {count} Total: {list.Count()}");
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Same union as the per-job overload, but across all processing jobs and all trackers.
        /// </summary>
        public IEnumerable<string> GetRunningIds()
        {
            var list = GetProcessingJobIds();

            lock (runningJobs)
            {
                list = list.Concat(runningJobs.Values.SelectMany(a => a.NativeIds)).Distinct().ToArray();
            }
            return list;
        }

        public bool IsNativeJobRunning(string nativeJobId)
        {
            // Any job the monitoring API returns details for counts as running unless its latest
            // state is succeeded or failed; null comes back only when the id is unknown or all
            // three lookups failed.
            var details = GetJobDetails(nativeJobId);
            if (details == null)
            {
                return false;
            }
            // The latest state is the history entry with the newest CreatedAt. An empty or null
            // history yields a null state, which counts as running.
            var state = details.History?.OrderByDescending(h => h.CreatedAt).FirstOrDefault()?.StateName;
            return state != SucceededState.StateName && state != FailedState.StateName;
        }

        /// <summary>
        /// Maps each state history entry of the native job, deriving RunMode from its Reason text.
        /// An unknown id, or three failed lookups, gives an empty array.
        /// </summary>
        public IEnumerable<NativeJobRunInfo> GetNativeRunHistory(string nativeJobId)
        {
            var job = GetJobDetails(nativeJobId);
            if (job == null) 
            {
                return Array.Empty<NativeJobRunInfo>();
            }

            return job.History.Select(item => new NativeJobRunInfo
            {
                CreatedDateTime = item.CreatedAt,
                Data = item.Data,
                Reason = item.Reason,
                StateName = item.StateName,
                RunMode = GetRunMode(item)
            }).ToArray();
        }

        public void SetRunningJobId(string recurringJobId, string nativeJobId)
        {
            lock (runningJobs)
            {
                // On the first native id for a recurring job, a tracker is created and Allocated
                // is stamped. LastStart is refreshed on every call.
                runningJobs.TryGetValue(recurringJobId, out var job);

                if (job == null)
                {
                    job = new JobTracker
                    {
                        Id = recurringJobId,
                        Allocated = DateTime.UtcNow
                    };
                    runningJobs.TryAdd(recurringJobId, job);
                    logger.Debug("JM: job tracker info allocated " + recurringJobId + " NativeId: " + nativeJobId);
                }
                job.NativeIds.Add(nativeJobId);
                job.LastStart = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// An unknown recurring id is ignored. LastStop is stamped even when nativeJobId was not
        /// registered. When no ids remain, the tracker leaves runningJobs and replaces any earlier
        /// entry in jobExecutionHistory, and the earlier entry is read only for the log.
        /// </summary>
        public void RemoveRunningJobId(string recurringJobId, string nativeJobId)
        {
            lock (runningJobs)
            {
                runningJobs.TryGetValue(recurringJobId, out var job);

                if (job != null)
                {
                    job.LastStop = DateTime.UtcNow;

                    job.NativeIds.Remove(nativeJobId);

                    if (!job.NativeIds.Any())
                    {
                        job.Deallocated = DateTime.UtcNow;

                        runningJobs.TryRemove(recurringJobId, out _);
                        jobExecutionHistory.TryRemove(recurringJobId, out var prev);
                        jobExecutionHistory.TryAdd(recurringJobId, job);

                        logger.Debug($"JM: job tracker info deallocated {recurringJobId} NativeId: {nativeJobId} Created: {job.Allocated} Lifetime: {job.Deallocated - job.Allocated} Previous: {prev?.Deallocated}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the keys of all processing jobs. If all three attempts fail, the result is an
        /// empty array, which callers cannot tell apart from "nothing is processing".
        /// </summary>
        private string[] GetProcessingJobIds()
        {
            var list = Array.Empty<string>();
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    list = JobStorage.Current.GetMonitoringApi()
                        .ProcessingJobs(0, int.MaxValue).Select(a => a.Key).ToArray();
                    break;
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to get native jobs details.", e);
                    Thread.Sleep(10);
                }
            }
            return list;
        }

        /// <summary>
        /// Keeps the processing jobs that belong to jobId and stops once count matches have been
        /// found. An exception on one item is logged and that item is skipped.
        /// </summary>
        private IEnumerable<string> GetProcessingJobIds(string jobId, int count)
        {
            var list = new List<string>();

            var api = JobStorage.Current.GetMonitoringApi();
            foreach (var item in GetProcessingJobIds())
            {
                try
                {
                    var details = GetJobDetails(api, item);
                    if (details == null)
                    {
                        continue;
                    }

                    // Surrounding double quotes are trimmed from the RecurringJobId property
                    // before a case-insensitive compare. Jobs without that property fall back to
                    // the JobId stored in the job data.
                    if (details.Properties.TryGetValue("RecurringJobId", out var jId))
                    {
                        if (jId != null && jId.Trim('\"').Equals(jobId, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(item);
                        }
                    }
                    else
                    {
                        var id = dataService.GetJobData<string>(item, JobDataKey.JobId);
                        if (!string.IsNullOrEmpty(id) && id.Equals(jobId, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(item);
                        }
                    }
                    if (list.Count == count)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to get native jobs details.", e);
                }
            }
            return list;
        }

        private JobDetailsDto GetJobDetails(string jobId)
        {
            return GetJobDetails(JobStorage.Current.GetMonitoringApi(), jobId);
        }

        /// <summary>
        /// Returns whatever the API returns, which may be null for an unknown id. It returns null
        /// after three failed attempts, each followed by a 10 ms pause.
        /// </summary>
        private JobDetailsDto GetJobDetails(Hangfire.Storage.IMonitoringApi api, string jobId)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    return api.JobDetails(jobId);
                }
                catch (Exception e)
                {
                    logger.Warn("Failed to get native jobs details.", e);
                    Thread.Sleep(10);
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the two known trigger reasons to manual or scheduled. A null entry, an empty reason
        /// or any other text yields null.
        /// </summary>
        internal static ruleRunMode? GetRunMode(StateHistoryDto dto)
        {

            if (dto != null)
            {
                if (dto.Reason.IsEmpty())
                {
                    return null;
                }

                if (dto.Reason.Is("Triggered using recurring job manager"))
                {
                    return ruleRunMode.manual;
                }
                else if (dto.Reason.Is("Triggered by recurring job scheduler"))
                {
                    return ruleRunMode.scheduled;
                }
            }
            return null;
        }
    }
}
