namespace Cyverex.ServiceManager.Jobs
{
    using System.Linq.Expressions;
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Jobs.Contracts.Exceptions;
    using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
    using Cyverex.ServiceManager.Jobs.Contracts.Models;
    using Cyverex.ServiceManager.Resources;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Service.Contracts;
    using log4net;

    /// <summary>
    /// Implements  <see cref="IJobManager"/> based on Hangfire library.
    /// </summary>
    public class JobManager : IJobManager
    {
        private readonly ILog logger;
        private readonly JobExecutor executor;
        private readonly IBackgroundJobs backgroundJobs = null;
        private readonly IRecurringJobs recurringJobs = null;
        private readonly IJobMonitoring jobMonitoring = null;
        private readonly IJobDataService dataService = null;
        private readonly IJobArguments jobArguments = null;
        private readonly IApplication application;

        public JobManager(
            ILog logger,
            IJobTraits jobTraits,
            IRecurringJobs recurringJobs,
            IJobDataService dataService,
            IBackgroundJobs backgroundJobs,
            IJobMonitoring jobMonitoring,
            IJobArguments jobArguments,
            JobExecutor executor,
            IApplication application)
        {
            this.logger = logger;
            this.dataService = dataService;
            this.recurringJobs = recurringJobs;
            this.backgroundJobs = backgroundJobs;
            this.executor = executor;
            this.jobMonitoring = jobMonitoring;
            this.application = application;
            this.jobArguments = jobArguments;
            this.Traits = jobTraits;
        }

        /// <inheritdoc/>
        public IJobTraits Traits { get; private set; }

        /// <inheritdoc/>
        public Task ExecuteJobAsync(string jobId) => this.ExecuteJobAsync(jobId, null);

        /// <summary>
        /// Executes the job by its name.
        /// </summary>
        /// <remarks>
        /// Job service executes all jobs managed by it in the background. The state of the execution may be monitored by querying the last run object that is magaed by <see cref="IJobTraits.GetLastRunAsync(string, bool)"/> and same property of the rule object.
        /// </remarks>
        /// <param name="jobId">The job name as to trigger execution.</param>
        /// <param name="jobRunParams">Parameters controlling how to re-execute the job. If not specified the job will be executed normally.</param>
        /// <exception cref="JobAlreadyRunningException">If the specified job is currently running. Managed jobs are usually configured to run as singleton to ensure consistency in the execution works as expected.</exception>
        public async Task ExecuteJobAsync(string jobId, JobRunParams? jobRunParams)
        {
            // SkipChecks only bypasses the maintenance check; the disabled and concurrency checks
            // below still apply.
            if (jobRunParams?.SkipChecks != true)
            {
                this.CheckOperatingMode();
            }

            // Only the listed fields are requested, so other members of the returned rule cannot
            // be relied on here.
            var jobItem = await this.Traits.GetRuleAsync(
                jobId,
                props: new[]
                {
                    nameof(rule.disabled).Camelize(),
                    nameof(rule.name).Camelize(),
                    nameof(rule.concurrentRunsAllowed).Camelize(),
                    nameof(rule.priority).Camelize(),
                    nameof(scheduledRule.schedule).Camelize()
                });

            if (jobItem.disabled)
            {
                throw new JobsDisabledException(jobItem.name);
            }

            var restart = jobRunParams?.Args as Restartargs;
            // A restart run bypasses the singleton check, so it can start while the job is still
            // running.
            if (!jobItem.concurrentRunsAllowed && this.IsJobRunning(jobId) && restart is null)
            {
                throw new JobAlreadyRunningException(jobItem.name);
            }

            if (jobRunParams is not null)
            {
                this.logger.Info($"Performing customized job run. Id: {jobId} Name: {jobItem.name} Priority: {jobItem.priority} Instance Id: {jobRunParams?.InstanceId}");

                // Set runMode if it's not defined and used restart args
                if (jobRunParams.RunMode is null && restart is not null)
                {
                    jobRunParams.RunMode = ruleRunMode.manual;
                }

                // The run parameters are stored separately and only their key is passed to the
                // enqueued call, so the background job carries a string rather than the parameter
                // object.
                var paramsKey = jobRunParams is not null ? await this.jobArguments.StoreAsync(jobRunParams) : (string?)null;

                // Customized runs are enqueued as one-off background jobs and leave the recurring
                // registration unchanged.
                this.backgroundJobs.Enqueue(
                    () => this.executor.ExecuteAsync(jobId, this.Traits.Name, null, paramsKey, null, CancellationToken.None),
                    jobItem.priority);
            }
            else
            {
                this.logger.Info($"Starting job. Id: {jobId} Name: {jobItem.name} Priority: {jobItem.priority}");

                // The recurring job is registered or refreshed before it is triggered, so the
                // trigger always has a current definition to run.
                this.UpdateNativeJob(jobId, jobItem.GetSchedule(), jobItem.priority);

                this.TriggerJob(jobId);
            }
        }

        /// <summary>
        /// Checks if the job is running.
        /// </summary>
        /// <param name="jobId">The job unique name</param>
        /// <returns></returns>
        public bool IsJobRunning(string jobId) => this.jobMonitoring.IsRecurringJobRunning(jobId);

        /// <summary>
        /// Updates the job based on it's state. The job must be up-to-date and persistent before calling this method.
        /// </summary>
        /// <param name="jobId">The job name to update.</param>
        public async Task UpdateJobAsync(string jobId)
        {
            this.CheckOperatingMode();

            // Update native job
            var jobItem = await this.Traits.GetRuleAsync(jobId, new[] { nameof(scheduledRule.schedule).Camelize(), nameof(rule.disabled).Camelize(), nameof(rule.priority).Camelize() });

            // A null schedule is passed for disabled jobs, so the recurring job is not scheduled
            // before it is removed below.
            this.UpdateNativeJob(jobId, jobItem.disabled ? null : jobItem.GetSchedule(), jobItem.priority);

            // Continuous jobs are managed by the server as re-curring jobs
            if (jobItem.IsContinuousJob() && !jobItem.disabled && !this.IsJobRunning(jobId))
            {
                this.TriggerJob(jobId);
            }

            // Stop the job if it's disabled.
            if (jobItem!.disabled)
            {
                // The stop is silent so that a failure to stop does not keep the disabled job's
                // recurring registration from being removed.
                await this.StopJobAsync(jobId, true);
                this.recurringJobs.Remove(jobId);
            }
        }

        /// <summary>
        /// Get all native jobs that were spawned by the specified job.
        /// </summary>
        /// <param name="jobId">The job name as queried by this job server</param>
        public IEnumerable<string> GetNativeJobIds(string jobId) => this.jobMonitoring.GetRunningIds(jobId);

        /// <summary>
        /// Stops the specified job instance if it's registered in the background managed jobs.
        /// </summary>
        /// <param name="jobInstanceId"></param>
        public Task StopJobInstanceAsync(string jobInstanceId)
        {
            // Lookup the instance in background jobs metadata
            foreach (var nativeJobId in this.jobMonitoring.GetRunningIds())
            {
                var instanceId = this.dataService.GetJobData<string>(nativeJobId, JobDataKey.JobInstanceId);
                if (!string.IsNullOrEmpty(instanceId) && (instanceId.Equals(jobInstanceId, StringComparison.OrdinalIgnoreCase)))
                {
                    this.logger.Info($"Cancelling native job {nativeJobId}");

                    this.backgroundJobs.Stop(nativeJobId);
                    break;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops a job and its servants.
        /// </summary>
        /// <param name="jobId">The job unique name</param>
        public async Task StopJobAsync(string jobId)
        {
            await this.StopJobAsync(jobId, false);

            await this.StopServantJobsAsync(jobId);
        }

        private async Task StopJobAsync(string jobId, bool silent)
        {
            this.logger.Info($"Stopping job {jobId}");

            try
            {
                // The last run is fetched before native jobs are stopped, so its state reflects
                // the moment before cancellation.
                var instance = await this.Traits.GetLastRunAsync(jobId, includeActions: false);

                // Always cancel the job as the last job instance may not yet be marked as terminating.
                var nativeJobIds = this.GetNativeJobIds(jobId);
                foreach (var nativeJobId in nativeJobIds)
                {
                    this.logger.Info($"Cancelling native job {nativeJobId}");
                    this.backgroundJobs.Stop(nativeJobId);
                }

                // Update instance status if it has no associated native job.
                var instanceJobId = instance?.GetOriginalId();
                // The instance is force-cancelled only when it is still marked running and none of
                // the native jobs just stopped belongs to it, since a stopped native job would
                // otherwise update its own instance.
                if (instanceJobId is not null && !nativeJobIds.Contains(instanceJobId) && instance!.executionState == executionState.running)
                {
                    this.logger.Warn($"Forcing job instance cancellation update: {instance}");
                    await this.Traits.CancelInstanceAsync(
                        instance.GetId(),
                        updateJob: true);
                }
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to stop job {jobId}", ex);

                // Non-silent callers get the exception; silent callers only get the warning in the
                // log.
                if (!silent)
                {
                    throw;
                }
            }
        }

        private async Task StopServantJobsAsync(string jobId)
        {
            try
            {
                // Servants are stopped silently one by one, so a failing servant does not keep the
                // others from being stopped.
                var servantJobIds = await this.Traits.GetServantRulesAsync(jobId);

                if (servantJobIds?.Any() == true)
                {
                    foreach (var servantJobId in servantJobIds)
                    {
                        this.logger.Info($"Stopping servant job {servantJobId} Master: {jobId}");

                        await this.StopJobAsync(servantJobId, true);
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to servant jobs for {jobId}", ex);
            }
        }

        private void UpdateNativeJob(string jobId, schedule? jobSchedule, rulePriority priority)
        {
            this.logger.Info($"Updating a job. Id: {jobId}");

            this.recurringJobs.Update(jobId, () => this.executor.ExecuteAsync(jobId, this.Traits.Name, null, null, null, CancellationToken.None), jobSchedule, priority);
        }

        private void TriggerJob(string jobId) => this.recurringJobs.Trigger(jobId);

        private void CheckOperatingMode()
        {
            if (this.application.IsMaintenance)
            {
                throw new BadRequestException(Errors.Jobs_OperationNotAvailMaintenanceMode);
            }
        }
    }
}
