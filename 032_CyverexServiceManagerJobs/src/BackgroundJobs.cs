/*
 * Wraps Hangfire to delete jobs by their native id and to enqueue async entry points. Without a
 * priority, jobs go through the static client onto its default queue; with a priority, they go
 * through the injected client onto the queue that priority maps to.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Hangfire;
using Hangfire.States;
using log4net;

namespace Cyverex.ServiceManager.Jobs
{
    public class BackgroundJobs : IBackgroundJobs
    {
        private readonly ILog logger;
        private readonly IBackgroundJobClient backgroundJobClient;

        public BackgroundJobs(
            ILog logger,
            IBackgroundJobClient backgroundJobClient)
        {
            this.logger = logger;
            this.backgroundJobClient = backgroundJobClient;
        }

        public bool Stop(string nativeJobId)
        {
            logger.Info("Stopping job. Native id: " + nativeJobId);
            return BackgroundJob.Delete(nativeJobId);
        }

        public string Enqueue(Expression<Func<Task>> entryPoint) => BackgroundJob.Enqueue(entryPoint);

        public string Enqueue(Expression<Func<Task>> entryPoint, rulePriority priority)
        {
            var queue = JobExtension.GetQueue(priority);
            // EnqueuedState places the job directly on that queue.
            return this.backgroundJobClient.Create(entryPoint, new EnqueuedState(queue));
        }
    }
}
