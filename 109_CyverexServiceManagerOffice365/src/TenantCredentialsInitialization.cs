/*
 * Runs after initialization in two phases. First, for every enabled managed tenant, it grants
 * missing and sign-in consents and then checks the newly granted permissions against the tenant's
 * app password credential. Second, it runs the "cyverex.graph.check" action on every app password
 * or app token credential and passes the consolidated severity of the result to the credentials
 * alerts. Each phase has its own catch, so a failure in the consent phase still lets the
 * credentials check run. Errors are logged and never rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Office365
{
    internal sealed class TenantCredentialsInitialization : IInitializationTask
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ManagementApplication mgmtApplication;
        private readonly ICredentialsAlerts credentialsAlerts;
        private readonly IConsentService consentService;
        private readonly IOfficeCredentialsValidator officeCredentialsValidator;

        public TenantCredentialsInitialization(ILog logger, IRequestService requestService,
            IOptions<ManagementApplication> mgmtApplication, ICredentialsAlerts credentialsAlerts,
            IOfficeCredentialsValidator officeCredentialsValidator,
            IConsentService consentService)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.mgmtApplication = mgmtApplication.Value;
            this.credentialsAlerts = credentialsAlerts;
            this.consentService = consentService;
            this.officeCredentialsValidator = officeCredentialsValidator;
        }

        public async Task PostInitializeAsync()
        {
            try
            {
                await UpdateConsentAsync();
            }
            catch (Exception ex)
            {
                logger.Warn("Consent update failed", ex);
            }

            try
            {
                await CheckCredentialsAsync();
            }
            catch (Exception ex)
            {
                logger.Warn("Credentials check failed", ex);
            }
        }

        private async Task UpdateConsentAsync()
        {
            // Only the id, name and credentials are selected, and the filter skips disabled
            // tenants.
            var tenants = await this.requestService.SearchAllAsync<managedTenant>(GraphPath.Tenants,
                new[] { "id", "name", "credentials" },
                new QueryOption[] { new FilterOption("disabled eq false") });

            foreach (var tenant in tenants)
            {
                // The catch is per tenant, so one tenant's failure is logged and the loop moves on
                // to the next. If GrantMissingPermissionsAsync throws, the sign-in grant is not
                // attempted for that tenant.
                try
                {
                    logger.Info($"Granting tenant {tenant.GetName()} consents");
                    var granted = await this.consentService.GrantMissingPermissionsAsync(tenant.id);
                    await this.consentService.GrantSigninPermissionsAsync(tenant.id);

                    var clientSecretCredential = tenant.credentials?.FirstOrDefault(c => c.type == credentialType.appPassword);
                    // The permission check runs only when there is an app password credential and
                    // the grant returned at least one permission; a null result counts as none.
                    if (clientSecretCredential != null && granted?.Any() == true)
                    {
                        await this.officeCredentialsValidator.CheckPermissionsAsync(clientSecretCredential, tenant.GetId(), granted, 3, 30);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error($"Failed to update grants for tenant {tenant}", ex);
                }
            }
        }

        private async Task CheckCredentialsAsync()
        {
            logger.Info("Check credentials");

            var credentials = await GetCredentialsAsync();
            // This loop has no catch of its own. An exception for one credential ends the loop,
            // and PostInitializeAsync logs it as a warning.
            foreach (var credential in credentials)
            {
                var id = credential.GetId();
                logger.InfoFormat("Execute check for: {0}", id);
                // The cast with "as" yields null when the action result is not a sequence of
                // GraphObject, and AnalyzeCheckResultAsync then does nothing.
                var result = await this.requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.Credentials, id, "cyverex.graph.check"), null) as IEnumerable<GraphObject>;
                await AnalyzeCheckResultAsync(result, credential);
            }
        }

        private Task<List<GraphObject>> GetCredentialsAsync()
        {
            // The filter text is built from the enum member names of appPassword and appToken. No
            // property selection is passed, and connectedSystems is expanded on each credential.
            var typeFilter = new FilterOption($"type eq '{credentialType.appPassword}' or type eq '{credentialType.appToken}'");
            return this.requestService.SearchAllAsync(GraphPath.Credentials, null, new QueryOption[] { typeFilter, new ExpandOption("connectedSystems") });
        }

        private Task AnalyzeCheckResultAsync(IEnumerable<GraphObject> messageItems, GraphObject credentials)
        {
            // A null result leaves the credential's alert untouched.
            if (messageItems == null)
            {
                return Task.CompletedTask;
            }

            // A message with no severity counts as success before the severities are consolidated.
            var consolidatedSeverity = messageItems.Select(c => c.Get("severity", severity.success)).ConsolidateSeverity();

            logger.InfoFormat("Consolidated severity: {0}", consolidatedSeverity);
            return this.credentialsAlerts.UpdateAlertAsync(credentials, consolidatedSeverity);
        }
    }
}
