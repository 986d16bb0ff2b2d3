/*
 * Builds a table, filled once when the type is first used, that maps each EventLogId to an
 * EventDescriptor holding its resource name, message text, severity and category. The static
 * constructor calls Declare for each event. Declare looks the enum member name up in the Events
 * resource table and stores a descriptor only when text is found. Get is the read side and returns
 * null for any id that was never stored, so a missing descriptor is a normal outcome for callers.
 * The static constructor runs before Get can be reached, so the table is filled before the first
 * lookup.
 */
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Logging
{
    /// <summary>
    /// All state lives in the static events table, and no member here is an instance member.
    /// </summary>
    internal class Events
    {
        /// <summary>
        /// Keyed by event id. Declare writes through the indexer, so declaring an id again replaces
        /// its earlier descriptor instead of throwing.
        /// </summary>
        private static readonly Dictionary<EventLogId, EventDescriptor> events = new Dictionary<EventLogId, EventDescriptor>();

        /// <summary>
        /// Each call pairs an event id of EventLogId with a severity and category. An id with no
        /// message in the Events resource table is not registered, so Get returns null for it.
        /// </summary>
        static Events()
        {
            // Service lifecycle entries share the ServiceCore category and differ only in
            // severity.
            Declare(EventLogId.ServiceStarted,severity: severity.warning, category: Resources.EventCategories.ServiceCore);
            Declare(EventLogId.ServiceStopped, severity: severity.informational, category: Resources.EventCategories.ServiceCore);
            Declare(EventLogId.ServiceVersionInfo, severity: severity.informational, category: Resources.EventCategories.ServiceCore);
            Declare(EventLogId.ServiceConfigInfo, severity: severity.informational, category: Resources.EventCategories.ServiceCore);
            // ServiceStartFailed is the only entry in the table with critical severity.
            Declare(EventLogId.ServiceStartFailed, severity: severity.critical, category: Resources.EventCategories.ServiceCore);
            Declare(EventLogId.ServiceCrash, severity: severity.error, category: Resources.EventCategories.ServiceCore);

            // jobs
            Declare(EventLogId.JobStarted, severity: severity.debug, category: Resources.EventCategories.JobManager);
            // Jobs, actions, agent actions and alerting rules follow one pattern: start and
            // success are debug, errors are error, and warnings are warning.
            Declare(EventLogId.JobCompletedSuccessfully, severity: severity.debug, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobCompletedWithErrors, severity: severity.error, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobCompletedWithWarnings, severity: severity.warning, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobContiniousCycleStarted, severity: severity.debug, category: Resources.EventCategories.JobManager);
            Declare(EventLogId.JobContiniousCycleCompleted, severity: severity.debug, category: Resources.EventCategories.JobManager);

            // actions
            Declare(EventLogId.ActionStarted, severity: severity.debug, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionCompletedSuccessfully, severity: severity.debug, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionCompletedWithErrors, severity: severity.error, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionCompletedWithWarnings, severity: severity.warning, category: Resources.EventCategories.Action);
            // Cancelled and skipped actions are informational rather than warning-level outcomes.
            Declare(EventLogId.ActionCancelled, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.ActionSkipped, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.AgentActionStarted, severity: severity.debug, category: Resources.EventCategories.Action);
            Declare(EventLogId.AgentActionCompletedSuccessfully, severity: severity.debug, category: Resources.EventCategories.Action);
            Declare(EventLogId.AgentActionCompletedWithErrors, severity: severity.error, category: Resources.EventCategories.Action);
            Declare(EventLogId.AgentActionCompletedWithWarnings, severity: severity.warning, category: Resources.EventCategories.Action);

            // alerting rules
            Declare(EventLogId.AlertingRuleStarted, severity: severity.debug, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.AlertingRuleCompletedSuccessfully, severity: severity.debug, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.AlertingRuleCompletedWithErrors, severity: severity.error, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.AlertingRuleCompletedWithWarnings, severity: severity.warning, category: Resources.EventCategories.AlertingRules);

            // audit collection, backup, storage maintenance, retention
            Declare(EventLogId.CollectingAuditLogs, severity: severity.informational, category: Resources.EventCategories.Action);
            // Every progress entry in this group is informational and filed under the Action
            // category.
            Declare(EventLogId.ProcessingAuditLogs, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.BackingUp, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.BackupReconciliation, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.BackingUpDelta, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.DetectDeletions, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.CollectingControllerLogs, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.CollectedController, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.BackupInitialCollection, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.RunningStorageMaintenance, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.StorageIdxRebuild, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.StorageIdxReorganize, severity: severity.informational, category: Resources.EventCategories.Action);
            // StorageIdxReorganizeCompleted has the same value, so this one entry stands for both.
            Declare(EventLogId.StorageIdxRebuildCompleted, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.BackupCompletedFile, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.CopyBackupFile, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.AgentAlreadyInstalled, severity: severity.informational, category: Resources.EventCategories.Action);
            Declare(EventLogId.ProcessingRetentionRule, severity: severity.informational, category: Resources.EventCategories.Action);

            // health check
            Declare(EventLogId.HealthCheckBpaRuleError, severity: severity.error, category: Resources.EventCategories.Action);
            // Health-check rule results map their name suffix to severity: Error to error, Warn to
            // warning, Info to informational.
            Declare(EventLogId.HealthCheckBpaRuleWarn, severity: severity.warning, category: Resources.EventCategories.Action);
            Declare(EventLogId.HealthCheckBpaRuleInfo, severity: severity.informational, category: Resources.EventCategories.Action);

            // change audit service
            Declare(EventLogId.ChangeRecordAudit, severity: severity.informational, category: Resources.EventCategories.ChangeAudit);

            // alerts
            Declare(EventLogId.NewChangeAlert, severity: severity.warning, category: Resources.EventCategories.AlertingRules);
            // The change, system and risk alerts all use warning severity and share the
            // AlertingRules category with the alerting-rule run events.
            Declare(EventLogId.NewSystemAlert, severity: severity.warning, category: Resources.EventCategories.AlertingRules);
            Declare(EventLogId.NewRiskAlert, severity: severity.warning, category: Resources.EventCategories.AlertingRules);
        }


        /// <summary>
        /// Registers an event only if the resource table has non-empty text under the enum member's
        /// name. Otherwise the call has no effect. The category stays null when it is omitted.
        /// </summary>
        internal static void Declare(EventLogId eventLogId, severity severity, string? category = null)
        {
            // The member name is also the resource key. For example, EventLogId.JobStarted is
            // looked up as "JobStarted".
            var messageId = Enum.GetName(eventLogId);
            // ResourceManager.GetString without a culture argument uses the current UI culture.
            // The stored text is therefore in whatever culture is current when the static
            // constructor runs.
            var message = Resources.Events.ResourceManager.GetString(messageId!);
            // A missing resource (null) and empty text are both treated as absent, and any earlier
            // entry for the id is left untouched.
            if (!String.IsNullOrEmpty(message))
            {
                // The text is resolved once here and kept next to its resource name, so Get needs
                // no further resource lookup.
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
        /// Returns the descriptor stored by Declare. It returns null for an id that was never
        /// declared or whose message was missing.
        /// </summary>
        internal static EventDescriptor? Get(EventLogId eventLogId)
        {
            // TryGetValue leaves ev null when the id is absent, so its bool result can be ignored.
            events.TryGetValue(eventLogId, out var ev);

            return ev;
        }
    }
}
