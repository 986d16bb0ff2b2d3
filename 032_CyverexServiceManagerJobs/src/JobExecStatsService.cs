namespace Cyverex.ServiceManager.Jobs
{
    using Cyverex.ServiceManager.Common.Contracts.Dependency;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The job execution statistics service implementation.
    /// </summary>
    public class JobExecStatsService : IJobExecStatsService
    {
        /// <summary>
        /// The stats dictionary.
        /// </summary>
        private readonly Dictionary<string, List<executionResultStatsElement>> stats = new Dictionary<string, List<executionResultStatsElement>>();

        /// <summary>
        /// The locker.
        /// </summary>
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// The schema.
        /// </summary>
        private readonly ISchema schema;

        /// <summary>
        /// The job manager factory.
        /// </summary>
        private readonly IFactory<IJobManagerFactory> jobManagerFactory;

        /// <summary>
        /// The job settings service.
        /// </summary>
        private readonly IJobSettingsService settingsService;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobExecStatsService"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="settingsService">The  job settings service.</param>
        /// <param name="schema">The graph schema.</param>
        /// <param name="jobManagerFactory">The job manager factory.</param>
        public JobExecStatsService(ILog logger, ISchema schema, IFactory<IJobManagerFactory> jobManagerFactory,
            IJobSettingsService settingsService)
        {
            this.logger = logger;
            this.schema = schema;
            this.jobManagerFactory = jobManagerFactory;
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Gets the execution statistics summary.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="jobType">Type of the job.</param>
        public async Task<executionResultStats> GetSummaryAsync(string jobId, string jobType)
        {
            // Every public member takes the same single-slot semaphore, so reads and updates of
            // the shared cache and its lists never overlap.
            await this.locker.WaitAsync();
            try
            {
                var stats = await this.ReadStatsAsync(jobId, jobType, false);
                return stats.ToSummary();
            }
            finally
            {
                this.locker.Release();
            }
        }

        /// <summary>
        /// Reports the execution result.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="jobType">Type of the job.</param>
        /// <param name="result">The result.</param>
        public async Task ReportExecutionResultAsync(string jobId, string jobType, executionResult result)
        {
            await this.locker.WaitAsync();
            try
            {
                var stats = await this.ReadStatsAsync(jobId, jobType, true);
                // Null means statistics are disabled by a negative period; nothing is counted
                // then.
                if (stats == null || stats.Any() == false)
                    return;

                // ReadStatsAsync with allocation guarantees the last element is today's, so the
                // result lands in the current day's bucket.
                var last = stats.Last();
                // The element is a shared instance from the cached list, so incrementing it
                // updates the cache directly; result values not listed here are ignored.
                if (result == executionResult.success)
                    last.successCount++;
                else if (result == executionResult.warning)
                    last.warningCount++;
                else if (result == executionResult.cancelled)
                    last.cancellationCount++;
                else if (result == executionResult.failure)
                    last.failureCount++;
            }
            finally
            {
                this.locker.Release();
            }
        }

        /// <summary>
        /// Gets the execution statistics.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="jobType">Type of the job.</param>
        public async Task<executionResultStatsElement[]> GetStatsAsync(string jobId, string jobType)
        {
            await this.locker.WaitAsync();
            try
            {
                return await this.ReadStatsAsync(jobId, jobType, false);
            }
            finally
            {
                this.locker.Release();
            }
        }

        /// <summary>
        /// Reads the stats array.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="jobType">Type of the job.</param>
        /// <param name="allocateCurrentDate">if set to <c>true</c> an element for the current date is allocated.</param>
        private async Task<executionResultStatsElement[]> ReadStatsAsync(string jobId, string jobType,
            bool allocateCurrentDate)
        {
            var jobManagerSettings = await this.settingsService.GetAsync();
            // A negative period turns statistics off; zero keeps only today's bucket.
            if (jobManagerSettings.executionStatsPeriod < 0)
                return null;

            // The cache is filled once per job id and never refreshed from the rule store
            // afterwards.
            if (this.stats.TryGetValue(jobId, out var statsList) == false)
            {
                try
                {
                    // A null job type falls back to the graph job entity type; only the
                    // executionStats trait of the rule is requested.
                    statsList = (await this.jobManagerFactory.GetInstance().GetByRuleType(this.schema.GetEntityType(jobType ?? "cyverex.graph.job"))
                        .Traits
                        .GetRuleAsync(jobId, new[] { nameof(rule.executionStats) }))?.executionStats?.ToList();
                }
                catch (Exception ex)
                {
                    // A load failure is logged and treated as no history, so counting starts fresh
                    // for this job.
                    this.logger.Warn($"JM: Failed to get job {jobId} exec stats", ex);
                }

                // An empty list is cached too, so a failed load is not retried on later calls.
                statsList ??= new List<executionResultStatsElement>();
                this.stats.TryAdd(jobId, statsList);
            }

            var today = DateTime.UtcNow.Date;
            // With a period of 7 and today 10 March, elements dated before 3 March are dropped,
            // keeping up to eight days including today.
            var firstItemDate = today - TimeSpan.FromDays(jobManagerSettings.executionStatsPeriod);

            // Trimming mutates the cached list, so old days disappear from memory on every read.
            statsList.RemoveAll(a => a.date < firstItemDate);

            if (allocateCurrentDate)
            {
                // Only the last element is compared with today, which relies on elements being
                // appended in date order.
                if (!statsList.Any() || statsList.Last().date != today)
                    statsList.Add(new executionResultStatsElement { date = today });
            }

            // A copy of the array is returned, but its elements are the same objects held in the
            // cache.
            return statsList.ToArray();
        }
    }
}
