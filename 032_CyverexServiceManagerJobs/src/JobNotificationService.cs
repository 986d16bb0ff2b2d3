/*
 * Turns job and job-instance changes into notification events. Each public handler builds a
 * GraphObject body holding the job id and a few fields; for instance events this is the instance's
 * sourceRuleId. SendAsync then resolves the entity type from the body's objectType and posts the
 * body to the Jobs source, plus the recovery plan or backup plan source when the type matches.
 * Progress messages and counters are throttled per job through cached LastNotification records:
 * unchanged values are dropped, and changed values go out at most once per five seconds. Whenever
 * executionState is present, UpdateJobCategory sets a "Stop" category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Jobs
{
    public class JobNotificationService : IJobNotificationService
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        /// <summary>
        /// Resolved once by name in the constructor. GetSources uses it to add the recovery plans
        /// source for this type and types derived from it.
        /// </summary>
        private readonly IEdmEntityType recoveryPlanType;
        private readonly IEdmEntityType backupPlanType;
        private readonly INotificationService notificationService;
        private readonly INotificationSources notificationSources;
        private readonly ICacheService cacheService;
        /// <summary>
        /// Minimum gap between two throttled sends for the same job. Messages and counters are
        /// tracked separately.
        /// </summary>
        private readonly TimeSpan updateFrequency = TimeSpan.FromSeconds(5);

        public JobNotificationService(
            ILog logger,
            ISchema schema,
            ICacheService cacheService,
            INotificationService notificationService,
            INotificationSources notificationSources)
        {
            this.logger = logger;
            this.schema = schema;
            this.cacheService = cacheService;
            this.notificationSources = notificationSources;
            this.notificationService = notificationService;
            recoveryPlanType = schema.GetEntityType("cyverex.graph.activeDirectoryRecoveryJob");
            backupPlanType = schema.GetEntityType("cyverex.graph.domainControllersBackupJob");
        }

        /// <summary>
        /// Nested objects are stripped before sending. A body without an id is dropped later in
        /// SendAsync.
        /// </summary>
        public async Task OnJobCreateAsync(GraphObject job, IEdmEntityType jobType)
        {
            var body = job?.RemoveNestedObjects();
            if (body != null)
            {
                await SendAsync(NotificationAction.Add, body, jobType);
            }
        }

        /// <summary>
        /// An empty body is skipped. The id comes from the jobId argument because the body may not
        /// carry one. The Stop category is refreshed before the Modify event goes out.
        /// </summary>
        public async Task OnJobUpdateAsync(GraphObject job, string jobId, IEdmEntityType jobType)
        {
            var body = job?.RemoveNestedObjects();
            if (body != null && !body.IsEmpty())
            {
                body.SetId(jobId);
                UpdateJobCategory(body);

                await SendAsync(NotificationAction.Modify, body, jobType);
            }
        }

        /// <summary>
        /// A removal carries only the id, which is enough for SendAsync to accept it.
        /// </summary>
        public async Task OnJobDeleteAsync(string jobId, IEdmEntityType jobType)
        {
            var body = new GraphObject();
            body.SetId(jobId);
            
            await SendAsync(NotificationAction.Remove, body, jobType);
        }

        /// <summary>
        /// A new instance is reported as a Modify of its parent job, not as an Add. A null type is
        /// passed, so SendAsync relies on the body's objectType.
        /// </summary>
        public async Task OnJobInstanceCreateAsync(GraphObject jobInstance)
        {
            if (jobInstance != null)
            {
                var body = await MapInstancePropsAsync(jobInstance);
                await SendAsync(NotificationAction.Modify, body, null);
            }
        }

        /// <summary>
        /// Nothing is sent when the throttle drops the message as unchanged or as arriving too
        /// soon.
        /// </summary>
        public async Task OnActionMessageAsync(GraphObject jobInstance, executionMessage message)
        {
            if (message?.message != null)
            {
                var jobId = jobInstance.Get<string>("sourceRuleId");
                var m = await GetLastMessageAsync(jobId, message);

                if (m != null)
                {
                    var body = new GraphObject();
                    body.SetId(jobId);

                    body.Set("objectType", jobInstance.Get("sourceRuleObjectType"));
                    body.Set("currentActionMessage", m.message);
                    // A running job is reporting progress, so its state is sent as running
                    // together with the message.
                    body.Set("executionState", executionState.running);

                    await SendAsync(NotificationAction.Modify, body, null);
                }
            }
        }

        /// <summary>
        /// A null or empty counter array is ignored. Sent counters go out as text in lastRunStats.
        /// </summary>
        public async Task OnActionCountersAsync(GraphObject jobInstance, statsCounter[] statsCounters)
        {
            if (statsCounters != null && statsCounters.Any())
            {
                var jobId = jobInstance.Get<string>("sourceRuleId");
                var counters = await GetLastCountersAsync(jobId, statsCounters);

                if (counters != null)
                {
                    var body = new GraphObject();
                    body.SetId(jobId);

                    body.Set("objectType", jobInstance.Get("sourceRuleObjectType"));
                    body.Set("lastRunStats", counters.ToText());

                    await SendAsync(NotificationAction.Modify, body, null);
                }
            }
        }

        public async Task OnJobInstanceUpdateAsync(GraphObject jobInstance, string instanceId)
        {
            var body = await MapInstancePropsAsync(jobInstance);
            await SendAsync(NotificationAction.Modify, body, null);
        }

        /// <summary>
        /// Copies state, errors and modification time onto a body keyed by the parent job id.
        /// Counters pass through the same throttle as OnActionCountersAsync, so within five seconds
        /// of the last counter send lastRunStats is left out while the other fields still go out.
        /// </summary>
        private async Task<GraphObject> MapInstancePropsAsync(GraphObject jobInstance)
        {
            var body = new GraphObject();
            var jobId = jobInstance.Get<string>("sourceRuleId");
            body.SetId(jobId);

            body.Set("objectType", jobInstance.Get("sourceRuleObjectType"));
            body.Set("executionState", jobInstance.Get("executionState"));
            body.Set("lastRunErrors", jobInstance.Get("errors"));
            body.Set("lastModifiedDateTime", jobInstance.Get("lastModifiedDateTime"));

            var counters = jobInstance.GetJobInstanceStats(true);
            if (counters != null)
            {
                var lastCounters = await GetLastCountersAsync(jobId, counters);
                if (lastCounters != null)
                {
                    body.Set("lastRunStats", lastCounters.ToText());
                }
            }
            UpdateJobCategory(body);

            return body;
        }

        /// <summary>
        /// Bodies without an id or with no properties are dropped. A type found in the schema
        /// through objectType overrides jobType; if the lookup returns null, the passed type is
        /// kept. Sources are notified one after another, in order.
        /// </summary>
        private async Task SendAsync(NotificationAction action, GraphObject body, IEdmEntityType jobType)
        {
            if (body.GetId() == null || body.IsEmpty())
            {
                return;
            }

            var objectType = body.GetObjectType();
            if (!string.IsNullOrEmpty(objectType))
            {
                jobType = schema.GetEntityType(objectType) ?? jobType;
            }

            foreach (var item in GetSources(jobType))
            {
                await notificationService.OnEventAsync(action, item, body.Properties);
            }
        }

        /// <summary>
        /// The Jobs source always comes first. A type equal to or derived from both plan types gets
        /// both plan sources.
        /// </summary>
        private IEnumerable<NotificationSource> GetSources(IEdmEntityType jobType)
        {
            var list = new List<NotificationSource>
            {
                notificationSources.Get(WellknownNotificationSources.Jobs.ToString())
            };

            if (jobType != null)
            {
                if (jobType.IsEqualOrDerivedFrom(recoveryPlanType))
                {
                    list.Add(notificationSources.Get(WellknownNotificationSources.RecoveryPlans.ToString()));
                }
                if (jobType.IsEqualOrDerivedFrom(backupPlanType))
                {
                    list.Add(notificationSources.Get(WellknownNotificationSources.BackupPlans.ToString()));
                }
            }
            return list;
        }

        /// <summary>
        /// The cached record is shared by every call for the job, and the lock on it serializes
        /// updates. TimeSent starts at MinValue, so the first distinct message goes out. Example:
        /// "Copying" is sent at 0 s; "Copying" again is dropped; "Verifying" at 3 s is dropped but
        /// stored; "Verifying" at 6 s differs from the last sent message and 6 &gt; 5, so it is
        /// sent. A change dropped inside the window is sent only if another call arrives later.
        /// </summary>
        private async Task<executionMessage> GetLastMessageAsync(string jobId, executionMessage message)
        {
            var key = "jm_msg_" + jobId;
            var item = await cacheService.GetOrAddSlideAsync(key, () => Task.FromResult(new LastNotification<executionMessage>()), TimeSpan.FromMinutes(5));
            
            lock (item)
            {
                item.LastReceived = message;

                if (string.Equals(item.LastSent?.message, item.LastReceived?.message, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                if (DateTime.UtcNow - item.TimeSent > updateFrequency)
                {
                    item.TimeSent = DateTime.UtcNow;
                    item.LastSent = item.LastReceived;
                    return item.LastReceived;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Works like GetLastMessageAsync, but compares counter arrays by their text form, ignoring
        /// case, and uses its own cache key per job.
        /// </summary>
        private async Task<statsCounter[]> GetLastCountersAsync(string jobId, statsCounter[] statsCounters)
        {
            var key = "jm_ctr_" + jobId;
            var item = await cacheService.GetOrAddSlideAsync(key, () => Task.FromResult(new LastNotification<statsCounter[]>()), TimeSpan.FromMinutes(5));

            lock (item)
            {
                item.LastReceived = statsCounters;

                if (string.Equals(item.LastSent?.ToText(), item.LastReceived?.ToText(), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                if (DateTime.UtcNow - item.TimeSent > updateFrequency)
                {
                    item.TimeSent = DateTime.UtcNow;
                    item.LastSent = item.LastReceived;
                    return item.LastReceived;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A non-idle state sets Stop to "Disabled". An idle state clears Stop to an empty value
        /// unless a Stop category is already set. Bodies without executionState are left unchanged.
        /// </summary>
        private void UpdateJobCategory(GraphObject job)
        {
            if (job.IsValueSet("executionState"))
            {
                var state = job.Get("executionState", executionState.idle);

                if (state != executionState.idle)
                {
                    job.SetCategory(new objectCategory { name = "Stop", value = "Disabled" });
                }
                else if (!job.IsCategorySet("Stop"))
                {
                    job.SetCategory(new objectCategory { name = "Stop", value = string.Empty });
                }
            }
        }

        /// <summary>
        /// Per-job throttle record: the value last sent, the value last received and the time of
        /// the last send.
        /// </summary>
        internal class LastNotification<T>
        {
            internal T LastSent { get; set; }
            internal T LastReceived { get; set; }
            internal DateTime TimeSent { get; set; } = DateTime.MinValue;
        }
    }
}
