using System.Collections.Concurrent;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Logging
{
    /// <summary>
    /// Static registry of event descriptors keyed by event id, filled once by the static
    /// constructor and read through Get.
    /// </summary>
    internal class Events
    {
        /// <summary>
        /// Written only while the static constructor runs and read afterwards, so a plain
        /// Dictionary is used without locking.
        /// </summary>
        private static readonly Dictionary<EventLogId, EventDescriptor> events = new Dictionary<EventLogId, EventDescriptor>();

        /// <summary>
        /// Each call pairs an event id with a severity and category. An id with no message in the
        /// Events resource table is not registered, so Get returns null for it.
        /// </summary>
        static Events()
        {
            Declare(EventLogId.ServiceStarted,severity: severity.warning, category: Resources.EventCategories.ServiceCore);
            Declare(EventLogId.ServiceCustomEvent, severity: severity.warning, category: Resources.EventCategories.ServiceCore);

            Declare(EventLogId.ServiceStopped, severity: severity.information, category: Resources.EventCategories.ServiceCore);
            Declare(EventLogId.ServiceShuttingDown, severity: severity.information, category: Resources.EventCategories.ServiceCore);

            Declare(EventLogId.ServiceUnhandledException, severity: severity.error, category: Resources.EventCategories.ServiceCore);
            Declare(EventLogId.ServiceFailed, severity: severity.critical, category: Resources.EventCategories.ServiceCore);

            // job manager
            Declare(EventLogId.JobManagerStarted, severity: severity.information, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobManagerShuttingDown, severity: severity.warning, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobManagerStopped, severity: severity.error, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobManagerUnhandledException, severity: severity.failure, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobManagerJobStarted, severity: severity.verbose, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobManagerJobCompleted, severity: severity.verbose, category: Resources.EventCategories.JobManager);

            // alert rule manager
            Declare(EventLogId.AlertingRuleManagerStarted, severity: severity.information, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.AlertingRuleManagerShuttingDown, severity: severity.warning, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.AlertingRuleManagerStopped, severity: severity.error, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.AlertingRuleManagerUnhandledException, severity: severity.failure, category: Resources.EventCategories.AlertingRules);

            // job scheduler
            Declare(EventLogId.JobSchedulerStarted, severity: severity.information, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobSchedulerShuttingDown, severity: severity.warning, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobSchedulerStopped, severity: severity.error, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobSchedulerUnhandledException, severity: severity.failure, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobSchedulerFailed, severity: severity.error, category: Resources.EventCategories.JobManager);


            // alert rule scheduler
            Declare(EventLogId.AlertRuleSchedulerStarting, severity: severity.information, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.AlertRuleSchedulerStarted, severity: severity.information, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.AlertRuleSchedulerShuttingDown, severity: severity.warning, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.AlertRuleSchedulerStopped, severity: severity.error, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.AlertRuleSchedulerUnhandledException, severity: severity.failure, category: Resources.EventCategories.JobManager);

            // action manager
            Declare(EventLogId.ActionManagerStarted, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionSchedulerStarted, severity: severity.information, category: Resources.EventCategories.Action);

            //action pool
            Declare(EventLogId.ActionPoolAttached, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionPoolAttaching, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionPoolDetached, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionPoolDetaching, severity: severity.information, category: Resources.EventCategories.Action);

            // action instance
            Declare(EventLogId.ActionInstanceResolutionFailed, severity: severity.warning, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionInstanceIgnored, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionInstanceAborted, severity: severity.information, category: Resources.EventCategories.Action);


            // repository service
            Declare(EventLogId.RepositoryServiceIsStarting, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.RepositoryServiceHasStarted, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.RepositoryServiceIsShuttingDown, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.RepositoryServiceHasStopped, severity: severity.information, category: Resources.EventCategories.Action);
            // Declaring the same id again is harmless because Declare assigns through the indexer;
            // the later entry replaces the earlier one instead of throwing.
            Declare(EventLogId.RepositoryServiceHasStopped, severity: severity.information, category: Resources.EventCategories.Action);

            // storage service
            Declare(EventLogId.StorageServiceHasStarted, severity: severity.warning, category: Resources.EventCategories.Action);
            Declare(EventLogId.StorageServiceHasFailed, severity: severity.information, category: Resources.EventCategories.Action);

            // ssl management service
            Declare(EventLogId.SslManagementServiceIsStarting, severity: severity.information, category: Resources.EventCategories.Action);

            Declare(EventLogId.PolicyServiceIsStarting, severity: severity.information, category: Resources.EventCategories.Action);

            Declare(EventLogId.LogsSent, severity: severity.information, category: Resources.EventCategories.Action);
            Declare(EventLogId.LogsCollectionFailed, severity: severity.error, category: Resources.EventCategories.Action);
            Declare(EventLogId.LogsSendingFailed, severity: severity.failure, category: Resources.EventCategories.Action);

            // change audit service
            Declare(EventLogId.ChangeAuditObjectUpdated, severity: severity.information, category: Resources.EventCategories.ChangeAudit);

            // alerting rules
            Declare(EventLogId.AlertingRuleFailed, severity: severity.information, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.AlertingMonitorFailed, severity: severity.information, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.AlertingCollectorFailed, severity: severity.verbose, category: Resources.EventCategories.AlertingRules);
        }


        /// <summary>
        /// The resource key is the enum member name, so renaming an EventLogId member means
        /// renaming its resource string too, or the event quietly drops out of the registry.
        /// </summary>
        internal static void Declare(EventLogId eventLogId, severity severity, string? category = null)
        {
            // Enum.GetName returns null for a value that is not a defined member. The
            // null-forgiving operator only silences the compiler and does not guard against that
            // case.
            var messageId = Enum.GetName(eventLogId);
            var message = Resources.Events.ResourceManager.GetString(messageId!);
            // A missing or empty message skips registration instead of storing a descriptor with
            // no text.
            if (!String.IsNullOrEmpty(message))
            {
                // The indexer overwrites any earlier descriptor for the id, where Add would throw
                // on a duplicate.
                events[eventLogId] = new EventDescriptor
                {
                    EventId = eventLogId,
                    ResourceId = messageId!,
                    ResourceMessage = message,
                    Severity = severity,
                    Category = category
                };
            }
        }

        /// <summary>
        /// Returns null for ids that were never declared or whose resource message was missing, so
        /// callers must handle null.
        /// </summary>
        internal static EventDescriptor? Get(EventLogId eventLogId)
        {
            events.TryGetValue(eventLogId, out var ev);

            return ev;
        }
    }
}
