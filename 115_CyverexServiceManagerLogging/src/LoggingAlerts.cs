/*
 * Adds a system alert tagged LoggingEnabled only when no active alert carries that tag. The alert
 * it adds includes a link to the logging settings object. SuppressAsync dismisses alerts by the
 * same tag.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Logging
{
    public class LoggingAlerts : ILoggingAlerts
    {
        /// <summary>
        /// The lookup, the created alert and the dismissal all use this key. Alerts created under
        /// an earlier value would no longer be found or dismissed.
        /// </summary>
        private const string loggingTag = "LoggingEnabled";

        private readonly ILog log;
        private readonly ISystemAlertsService systemAlertsService;
        private readonly IAlertActionsBuilder alertActionsBuilder;

        public LoggingAlerts(ISystemAlertsService systemAlertsService, IAlertActionsBuilder alertActionsBuilder, ILog log)
        {
            this.log = log;
            this.alertActionsBuilder = alertActionsBuilder;
            this.systemAlertsService = systemAlertsService;
        }

        public async Task CreateAsync()
        {
            log.Info("Creating logging alert.");

            var alert = await systemAlertsService.GetActiveAsync(loggingTag).ConfigureAwait(false);

            // A null result and an empty result both mean no active alert. Calls made one after
            // another therefore do not add duplicates.
            if (alert == null || !alert.Any())
            {
                var actions = alertActionsBuilder.BuildGraphReference(
                    GraphPath.Build(GraphPath.ServiceSettings, "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D"),
                    "cyverex.graph.loggingSettings",
                    Messages.Logging_ConfigureLoggingLink
                );

                await systemAlertsService.CreateAsync(
                    Messages.Logging_EnabledAlert,
                    actions,
                    severity.informational,
                    true,
                    loggingTag,
                    Messages.Logging_AlertDescription,
                    false
                ).ConfigureAwait(false);
            }
        }

        public Task SuppressAsync()
        {
            // Dismisses by tag rather than by id, so it affects every alert that carries the
            // LoggingEnabled tag.
            return systemAlertsService.DismissByMetaAsync(loggingTag);
        }
    }
}
