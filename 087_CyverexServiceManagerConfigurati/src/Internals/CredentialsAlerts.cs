/*
 * Turns the health severity of a credential object into a system alert. A severity of none
 * dismisses the alert. Warning and error create or update one. Any other severity, or null
 * credentials, does nothing. The credential id is passed as the alert's meta value when the alert
 * is created, and DismissAlertAsync looks alerts up by that same value.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;

namespace Cyverex.ServiceManager.Configuration.Internals
{
    internal sealed class CredentialsAlerts : ICredentialsAlerts
    {
        private readonly ILog logger;
        private readonly ISystemAlertsService systemAlertsService;
        private readonly IAlertActionsBuilder alertActionsBuilder;

        public CredentialsAlerts(ILog logger, ISystemAlertsService systemAlertsService, IAlertActionsBuilder alertActionsBuilder)
        {
            this.logger = logger;
            this.systemAlertsService = systemAlertsService;
            this.alertActionsBuilder = alertActionsBuilder;
        }

        /// <summary>
        /// Returns a completed task for null credentials or for any severity other than none,
        /// warning or error.
        /// </summary>
        public Task UpdateAlertAsync(GraphObject credentials, severity healthSeverity)
        {
            if (credentials != null)
            {
                if (healthSeverity == severity.none)
                {
                    return DismissAlertAsync(credentials.GetId());
                }

                if (healthSeverity == severity.warning
                    || healthSeverity == severity.error)
                {
                    // If the credential has no name, its id is used as the display name in the
                    // alert text.
                    return CreateAlertAsync(credentials.GetName() ?? credentials.GetId(), credentials, healthSeverity);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Dismisses whatever alerts match this id as meta.
        /// </summary>
        public Task DismissAlertAsync(string credentialsId)
        {
            return systemAlertsService.DismissByMetaAsync(credentialsId);
        }

        private Task CreateAlertAsync(string objectName, GraphObject credentials, severity healthSeverity)
        {
            EnsureThat.EnsureArg.IsNotNull(credentials, nameof(credentials));

            string message = null;
            var alertSeverity = severity.none;
            // The severity picks the message template, and the alert gets the same severity as the
            // check.
            if (healthSeverity == severity.error)
            {
                message = Messages.Creds_HealthCheckError;
                alertSeverity = severity.error;
            }
            else if (healthSeverity == severity.warning)
            {
                message = Messages.Creds_HealthCheckWarning;
                alertSeverity = severity.warning;
            }
            else
            {
                logger.Warn($"Unexpected credentials health check severity {healthSeverity}. Cred: {credentials?.GetName()}");
                return Task.CompletedTask;
            }

            // If the object has no stored path, one is built from the credentials root and the id.
            // This path backs the alert's "click for details" action.
            var path = credentials.GetObjectPath() ?? GraphPath.Build(GraphPath.Credentials, credentials.GetId());
            var credentialsId = credentials.GetId();
            var actions = alertActionsBuilder.BuildGraphReference(path, credentials.GetObjectType(), Messages.Creds_ClickForDetails);

            // The template is formatted with the object name and the display name of the
            // credential's "type" value.
            var name = string.Format(message, objectName, credentials!.Get<credentialType>("type").ToDisplayName());

            // credentialsId is passed in the meta position, which is what lets DismissAlertAsync
            // find this alert later.
            return systemAlertsService.CreateOrUpdateAsync(name, actions, alertSeverity, true, credentialsId, null, false);
        }
    }
}
