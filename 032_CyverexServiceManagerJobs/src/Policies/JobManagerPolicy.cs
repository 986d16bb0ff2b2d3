/*
 * Keeps running jobs in step with edits to entities whose type has a rule-type manager. On create
 * and on update, the manager refreshes the job when schedule or disabled was set. On update, a
 * schedule change also sends a job-update notification carrying the next run time. Before an
 * update, any supplied schedule is converted to a cron expression. An exception from the converter
 * stops the update before it is stored; the expression itself is only logged.
 */
namespace Cyverex.ServiceManager.Jobs.Policies
{
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Policy.Contracts;
    using log4net;
    using System.Linq;
    using System.Threading.Tasks;

    internal sealed class JobManagerPolicy : Policy
    {
        private readonly IJobManagerFactory jobManagerFactory;
        private readonly IScheduleConverter scheduleConverter;
        private readonly IJobNotificationService notificationService;
        private readonly IJobDataService jobDataService;
        /// <summary>
        /// These are the fields whose change requires a refresh of the running job; other fields
        /// are stored without touching the runtime.
        /// </summary>
        private readonly string[] jobUpdateProps = new[] { "schedule", "disabled" };

        public JobManagerPolicy(ILog logger,
            IScheduleConverter scheduleConverter,
            IJobManagerFactory jobManagerFactory,
            IJobNotificationService notificationService,
            IJobDataService jobDataService)
                : base(logger, PolicyType.Interceptor, BuiltinPolicyId.JobManager)
        {
            this.jobManagerFactory = jobManagerFactory;
            this.scheduleConverter = scheduleConverter;
            this.notificationService = notificationService;
            this.jobDataService = jobDataService;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            var manager = this.jobManagerFactory.GetByRuleType(request.EntityType);

            // The submitted Item decides whether a refresh is needed, while the id comes from the
            // stored CreatedEntity.
            if (manager != null && this.IsRuntimeAffected(request.Item))
            {
                await manager.UpdateJobAsync(request.CreatedEntity.GetId());
            }
        }

        public override Task PreModifyAsync(ModifyRequest request)
        {
            if (request is UpdateEntityRequest updateReq && updateReq.Item != null)
            {
                var instance = updateReq.Item;
                // Only types with a rule-type manager have their schedule checked.
                if (this.jobManagerFactory.GetByRuleType(request.EntityType) != null)
                {
                    var schedule = instance.Get<GraphObject>("schedule");

                    if (schedule != null)
                    {
                        // Any exception thrown by the converter leaves PreModifyAsync and reaches
                        // the caller.
                        this.ValidateSchedule(schedule);
                    }
                }
            }

            return Task.CompletedTask;
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            //job runtime parameters (pattern or others) have been updated. We need to refresh the running job
            if (request is UpdateEntityRequest updateReq && updateReq.Item != null)
            {
                var manager = this.jobManagerFactory.GetByRuleType(request.EntityType);

                if (manager != null && this.IsRuntimeAffected(updateReq.Item))
                {
                    // The path may hold other segments, so the key is taken from the segment of
                    // this entity type.
                    var jobId = request.Path.LastKeyByType(request.EntityType);

                    await manager.UpdateJobAsync(jobId);

                    // Only a schedule change triggers a notification; an update that sets only
                    // disabled refreshes the job but sends nothing.
                    if (updateReq.Item.IsValueSet("schedule"))
                    {
                        // The event carries only nextRunDateTime, read after UpdateJobAsync has
                        // run.
                        var event_ = new Schema.Contracts.Models.Jobs.job()
                        {
                            nextRunDateTime = this.jobDataService.GetJobNextExecution(jobId)
                        };

                        await this.notificationService.OnJobUpdateAsync(event_, jobId, request.EntityType);
                    }
                }
            }
        }

        private bool IsRuntimeAffected(GraphObject job)
        {
            // True if any listed field is present in the payload. For example, {disabled: true}
            // gives true and {name: "x"} gives false.
            return this.jobUpdateProps.Any(item => job.IsValueSet(item));
        }

        private void ValidateSchedule(GraphObject schedule)
        {
            string cron = this.scheduleConverter.ConvertGraphToLocalCronExpression(schedule);
            this.logger.Debug("Schedule validated. " + cron);
        }
    }
}
