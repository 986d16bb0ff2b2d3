/*
 * Checks every credential of the activeDirectory type after initialization. It first searches the
 * credentials collection with a type filter. It then invokes the check action on each credential
 * in turn and folds the returned messages into one severity, which goes to the credentials alert
 * service. Any exception from the pass is logged as a warning and never leaves
 * PostInitializeAsync. The same exception also ends the loop, so credentials after the failing one
 * go unchecked.
 */
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class DomainCredentialsInitialization : IInitializationTask
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ICredentialsAlerts credentialsAlerts;

        public DomainCredentialsInitialization(
            ILog logger,
            IRequestService requestService,
            ICredentialsAlerts credentialsAlerts)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.credentialsAlerts = credentialsAlerts;
        }

        public async Task PostInitializeAsync()
        {
            try
            {
                await CheckCredentialsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Check credentials error: {0}", ex);
            }
        }

        private async Task CheckCredentialsAsync()
        {
            logger.Info("Check credentials");
            var credentialsCollection = await GetCredentialsAsync().ConfigureAwait(false);
            foreach (var credential in credentialsCollection)
            {
                var id = credential.GetId();
                logger.InfoFormat("Execute check for: {0}", id);
                // The result is cast with as, so a result that is not a sequence of GraphObject
                // becomes null and leads to no alert update.
                var result = await requestService.ExecuteActionAsync(
                    GraphPath.Build(GraphPath.Credentials, id, "cyverex.graph.check")).ConfigureAwait(false) as System.Collections.Generic.IEnumerable<GraphObject>;
                await AnalyzeCheckResultAsync(result, credential).ConfigureAwait(false);
            }
        }

        private Task<System.Collections.Generic.List<GraphObject>> GetCredentialsAsync()
        {
            var filterOption = new FilterOption($"type eq '{credentialType.activeDirectory}'");
            // Fetches every match of the type filter through the reader execution flow, with no
            // other query options.
            return requestService.SearchAllAsync(
                GraphPath.Credentials, null, new QueryOption[] { filterOption }, ExecutionFlow.Reader);
        }

        private Task AnalyzeCheckResultAsync(System.Collections.Generic.IEnumerable<GraphObject> messageItems, GraphObject credentials)
        {
            // No result means the alert for this credential is left as it was.
            if (messageItems == null)
            {
                return Task.CompletedTask;
            }

            // Messages without a severity count as informational before they are consolidated into
            // one value.
            var severity = messageItems.Select(a => a.Get("severity", Cyverex.ServiceManager.Schema.Contracts.severity.informational)).ConsolidateSeverity();
            logger.InfoFormat("Consolidated severity: {0}", severity);
            return credentialsAlerts.UpdateAlertAsync(credentials, severity);
        }
    }
}
