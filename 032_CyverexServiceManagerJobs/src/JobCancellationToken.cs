using System;
using System.Threading;
using Cyverex.ServiceManager.Jobs.Contracts;
using Hangfire.Server;
using log4net;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    /// Cancellation of one job run: the run stops when the caller's token or the Hangfire server
    /// shuts down, when the native job is stopped (deleted) or aborted, or, for a job started by a
    /// master job, when the master job no longer runs.
    /// </summary>
    internal class JobCancellationToken : ICancellationToken
    {
        private readonly ILog logger;
        private readonly string jobId;
        private readonly string masterRuleId;
        private readonly IJobMonitoring jobMonitoring;
        private readonly PerformContext performContext;

        public JobCancellationToken(
            ILog logger,
            string jobId,
            string masterRuleId,
            IJobDataService dataService,
            IJobMonitoring jobMonitoring,
            PerformContext performContext,
            CancellationToken cancellationToken)
        {
            this.logger = logger;
            this.jobId = jobId;
            this.masterRuleId = masterRuleId;
            this.jobMonitoring = jobMonitoring;
            this.performContext = performContext;

            var shutdown = performContext?.CancellationToken?.ShutdownToken ?? CancellationToken.None;
            this.Handle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown).Token;
        }

        public CancellationToken Handle { get; }

        public bool IsCancellationRequested()
        {
            if (this.Handle.IsCancellationRequested)
            {
                return true;
            }

            try
            {
                // Throws once the native job has left the processing state (stopped or aborted).
                this.performContext?.CancellationToken?.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(this.masterRuleId) && !this.jobMonitoring.IsRecurringJobRunning(this.masterRuleId))
            {
                this.logger.Info($"Job {this.jobId}: master job {this.masterRuleId} is not running");
                return true;
            }

            return false;
        }

        public void ThrowIfCancellationRequested()
        {
            if (this.IsCancellationRequested())
            {
                throw new OperationCanceledException($"Job {this.jobId} was stopped", this.Handle);
            }
        }
    }
}
