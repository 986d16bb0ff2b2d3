namespace Cyverex.ServiceManager.Jobs
{
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Jobs.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Service.Contracts;
    using log4net;

    /// <summary>
    ///  The job initialization service used to bring all recurring jobs online when the service starts
    ///  and eliminate abandoned jobs that have no corresponding background job on the server.
    ///  This happens occasionally when the server restarts abruptly.
    /// </summary>
    public class JobInitializationService : IJobInitializationService, IInitializationTask
    {
        private readonly ILog logger;
        private readonly IJobMonitoring jobMonitoring;
        private readonly IJobManagerFactory jobManagerFactory;
        private readonly IApplication application;

        public JobInitializationService(
            ILog logger,
            IApplication application,
            IJobManagerFactory jobManagerFactory,
            IJobMonitoring jobMonitoring)
        {
            this.logger = logger;
            this.jobManagerFactory = jobManagerFactory;
            this.jobMonitoring = jobMonitoring;
            this.application = application;
        }

        /// <inheritdoc />
        public bool IsMaintenanceCompatible => true;

        /// <summary>
        /// Synchronizes the jobs with the native jobs.
        /// </summary>
        /// <remarks>
        /// Native jobs are managed via a dedicated storage. There is no guarantee that all native jobs will be started when the service restarts, which may cause some jobs to remain 'Running' or there may be jobs with no associated native jobs including continuous jobs.
        /// This method will schedule all jobs that have no associated native job.
        /// </remarks>
        public async Task OnStartAsync(CancellationToken cancellationToken)
        {
            // Scheduling is skipped entirely in maintenance mode, because UpdateJobAsync on each
            // manager throws a BadRequestException there and every scheduled job would only log a
            // warning.
            if (!this.application.IsMaintenance)
            {
                var jobManagers = this.jobManagerFactory.GetAll();
                foreach (var jobManager in jobManagers)
                {
                    await this.StartJobsAsync(jobManager);
                }
            }
        }

        public Task OnStopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Cleanup runs regardless of maintenance mode, so stale running states are cleared even
        /// when no jobs will be scheduled afterwards.
        /// </summary>
        public async Task InitializeAsync()
        {
            var jobManagers = this.jobManagerFactory.GetAll();
            foreach (var jobManager in jobManagers)
            {
                await this.CleanUpJobsAsync(jobManager);
            }
        }

        /// <summary>
        /// Each scheduled job is updated on its own, so one failing job is logged and the rest are
        /// still scheduled.
        /// </summary>
        private async Task StartJobsAsync(IJobManager jobManager)
        {
            foreach (var scheduledJobId in await jobManager.Traits.GetScheduledAsync())
            {
                try
                {
                    // Update is used to both start and terminate jobs
                    await jobManager.UpdateJobAsync(scheduledJobId);
                }
                catch (Exception ex)
                {
                    this.logger.Warn($"Failed to schedule job {scheduledJobId}", ex);
                }
            }
        }

        /// <summary>
        /// The outer catch covers failures in the queries themselves; per-item catches keep one bad
        /// job or instance from stopping the rest of the cleanup.
        /// </summary>
        private async Task CleanUpJobsAsync(IJobManager jm)
        {
            try
            {
                this.logger.Info("Starting jobs cleanup.");

                // If a job is marked as running but there's no corresponding native job then it should be stopped. This may happen if the underlying storage (e.g. an IIS app pool) is replaced between the sessions.
                // Hangfire does not update expired jobs status upon startup until after some time.
                foreach (var job in await jm.Traits.GetRulesAsync(executionState.running))
                {
                    try
                    {
                        // A rule left marked running with no recurring job running behind it is
                        // reset to idle with a cancelled result.
                        if (!this.jobMonitoring.IsRecurringJobRunning(job.id))
                        {
                            await jm.Traits.UpdateJobAsync(job.id, null, null, null, executionState.idle, executionResult.cancelled);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.Warn($"Failed to cleanup job {job}", ex);
                    }
                }

                // Missing instances will be checked in the job instance trait.
                foreach (var instance in await jm.Traits.GetRunningInstancesAsync())
                {
                    try
                    {
                        // Only instances whose native job is gone are cancelled; the job is updated too
                        // because no running native job remains to update it after a normal
                        // cancellation.
                        if (!this.jobMonitoring.IsNativeJobRunning(instance.NativeId))
                        {
                            await jm.Traits.CancelInstanceAsync(instance.InstanceId, updateJob: true);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.Warn($"Failed to cleanup job instance {instance}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed to cleanup jobs", ex);
            }
        }
    }
}
