/*
 * Removes the Exchange Online credential from each managed tenant that also has an Azure AD
 * credential, once consent permissions have been granted and checked with the Azure AD credential.
 * UpgradeAsync runs this step only when upgrading from a version below 370. Tenants are fetched
 * with their credentials, and each tenant is handled on its own. Failures are logged, and no
 * exception reaches the caller.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365
{
    sealed internal class CredentialUpgrader : IContractUpgrader
    {
        readonly private ILog logger;
        readonly private IRequestService requestService;
        readonly private IConsentService consentService;
        readonly private IOfficeCredentialsValidator officeCredentialsValidator;

        public CredentialUpgrader(IRequestService requestService, IConsentService consentService, IOfficeCredentialsValidator officeCredentialsValidator, ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;
            this.consentService = consentService;
            this.officeCredentialsValidator = officeCredentialsValidator;
        }

        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            // Example: going from 369 to any version runs the step, while starting at 370 or later
            // skips it; newVersion is not used.
            if (currentVersion < 370)
            {
                await UpgradeOfficeCrdentialAsync();
            }
        }

        private async Task UpgradeOfficeCrdentialAsync()
        {
            try
            {
                // Expanding "credentials" returns each tenant's credential list with the tenant,
                // so no per-tenant lookup is needed.
                var tenants = await this.requestService.SearchAllAsync<managedTenant>(
                    GraphPath.Tenants, null,
                    new QueryOption[] { new ExpandOption(new[] { "credentials" }) },
                    ExecutionFlow.BackOffice);

                foreach (var tenant in tenants)
                {
                    var credentials = tenant.credentials;
                    // A null credential list makes both lookups null, so that tenant is skipped;
                    // only the first credential of each type is used.
                    var azureCreds = credentials?.FirstOrDefault(c => c.type == credentialType.azureAD);
                    var exoCreds = credentials?.FirstOrDefault(c => c.type == credentialType.exchangeOnline);
                    if (azureCreds != null && exoCreds != null)
                    {
                        try
                        {
                            // Missing permissions are granted before sign-in permissions, and the
                            // permissions returned here are passed to the check on the Azure AD
                            // credential.
                            var newPerms = await this.consentService.GrantMissingPermissionsAsync(tenant.id);
                            await this.consentService.GrantSigninPermissionsAsync(tenant.id);
                            await this.officeCredentialsValidator.CheckPermissionsAsync(azureCreds, tenant.id, newPerms, 3, 30);
                        }
                        catch (Exception e)
                        {
                            this.logger.Error($"Failed to grant permissions for tenant {tenant}", e);
                            // Moves on to the next tenant, so one tenant's failure does not stop
                            // the others.
                            continue;
                        }

                        // The delete runs only when granting and checking permissions succeeded;
                        // otherwise the tenant keeps its Exchange credential.
                        try
                        {
                            await this.requestService.TryDeleteAsync(exoCreds.objectPath);
                        }
                        catch (Exception e)
                        {
                            // A failed delete is only logged; the loop goes on with the next
                            // tenant.
                            this.logger.Error($"Failed to delete EXO creds for tenant {tenant}", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the per-tenant blocks, such as the tenant search, ends the
                // whole step without further retries.
                this.logger.Error("Failed to upgrade tenant credentials", e);
            }
        }
    }
}
