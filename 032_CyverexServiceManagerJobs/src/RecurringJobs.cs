/*
 * Registers, removes and triggers Hangfire recurring jobs by id. Update turns a schedule into a
 * local-time cron expression and a queue name, then adds or replaces the job. Trigger logs the
 * jobs waiting in the first queue before starting the job at once.
 */
using System.Linq.Expressions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Hangfire;
using Hangfire.Storage;
using log4net;

namespace Cyverex.ServiceManager.Jobs;

public class RecurringJobs : IRecurringJobs
{
    private readonly ILog logger;
    private readonly IScheduleConverter scheduleConverter;
    private readonly IJobDataService dataService;

    public RecurringJobs(ILog logger, IJobDataService dataService, IScheduleConverter scheduleConverter)
    {
        this.logger = logger;
        this.dataService = dataService;
        this.scheduleConverter = scheduleConverter;
    }

    public void Update(string jobId, Expression<Func<Task>> entryPoint, schedule jobSchedule, rulePriority priority)
    {
        var cron = scheduleConverter.ToLocalCronExpression(jobSchedule);
        // High priority alone takes its queue from JobExtension.GetQueue. A job goes to queue4
        // only when the schedule is also continuous.
        var queue = priority == rulePriority.high && jobSchedule.IsContinuous() ? "queue4" : JobExtension.GetQueue(priority);

        logger.Info($"Updating a job. Id: {jobId} Priority: {priority} Schedule: {cron}");

        // The cron expression was built in local time, so TimeZoneInfo.Local is passed to make
        // Hangfire read it the same way.
        RecurringJob.AddOrUpdate(jobId, entryPoint, cron, TimeZoneInfo.Local, queue);

        logger.Info($"Job {jobId} has been updated. Next run (local): {dataService.GetJobNextExecution(jobId)?.ToLocalTime()}");
    }

    public void Remove(string jobId)
    {
        // Raises no error when the id is not registered.
        RecurringJob.RemoveIfExists(jobId);
    }

    public void Trigger(string jobId)
    {
        // dump currently queued jobs to figure why job is being pending
        try
        {
            var queues = JobStorage.Current.GetMonitoringApi().Queues();
            var enqued = queues?.FirstOrDefault()?.FirstJobs;

            if (enqued != null && enqued.Any())
            {
                logger.Info("Enqueued jobs:");

                foreach (var item in enqued)
                    logger.Info($"    Native Id: {item.Key}  EnqueuedAt: {item.Value.EnqueuedAt}");
            }
        }
        catch (Exception x)
        {
            // A monitoring failure is only logged, so the trigger below still runs.
            logger.Warn($"Failed to dump Enqueued jobs", x);
        }

        // trigger job
        logger.Info($"Triggering a job. Id: {jobId}");
        RecurringJob.Trigger(jobId);
    }
}
