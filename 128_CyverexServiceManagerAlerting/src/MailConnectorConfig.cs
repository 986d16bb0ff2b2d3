/*
 * Holds a mail connector's settings and resolves its sender into a directory user whose mailbox
 * has been checked, for use in sending alerts. InitAsync is the tolerant path: lookup errors are
 * logged and Sender stays null. CheckAsync is the strict path and throws descriptive NotFound or
 * Forbidden errors. Both go through GetSenderAsync, which looks up the user, optionally probes the
 * mailbox through Exchange Online credentials, then lists the mail folders. Service account names
 * come from tenant credentials, and a missing credential is treated as none rather than as an
 * error.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Resources = Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Alerting
{
    public class MailConnectorConfig : IExchangeOnlineConnectorConfig
    {
        private readonly ILog logger;
        private readonly mailConnector settings;
        private readonly IIdentityLookup identityLookup;
        private readonly IRequestService requestService;
        private readonly ICredentialService credentialService;

        public MailConnectorConfig(ILog logger, IIdentityLookup identityLookup, IRequestService requestService, ICredentialService credentialService, GraphObject settings)
        {
            this.logger = logger;
            this.identityLookup = identityLookup;
            this.requestService = requestService;
            this.credentialService = credentialService;
            // The generic settings object is converted once to the mail connector model; all later
            // checks read from this copy.
            this.settings = settings.ToDerivedType<mailConnector>(null);
        }
        public async Task<bool> InitAsync()
        {
            if (!Initialized && Configured)
            {
                // Only attempted when not yet initialized and both sender and recipients are set,
                // so repeated calls after success do no lookups.
                Sender = await TryGetSenderAsync(settings.sender);
            }
            return Initialized;
        }

        public alertConnector Settings => settings;

        public IEnumerable<string> Recipients => settings?.recipients;

        public GraphObject Sender { get; private set; }

        /// <summary>
        /// Initialized requires a resolved Sender. Configured only requires a non-empty sender
        /// address. Both need at least one recipient.
        /// </summary>
        public bool Initialized => Sender != null && Recipients?.Any() == true;
        private bool Configured => !string.IsNullOrEmpty(settings.sender) && Recipients?.Any() == true;

        /// <summary>
        /// Validates in order: sender address, recipients, then the sender lookup. Any failing step
        /// throws, so a caller sees the first missing piece. The lookup is skipped once Sender is
        /// known.
        /// </summary>
        public async Task CheckAsync()
        {
            if (string.IsNullOrEmpty(settings.sender))
            {
                logger.Warn($"Sender is missing from the connector {settings}");
                throw new NotFoundException(Resources::Errors.Alerts_SenderEmpty);
            }
            if (settings.recipients?.Any() != true)
            {
                logger.Warn($"Recipients are missing from the connector {settings}");
                throw new NotFoundException(Resources::Errors.Alerts_RecipientsEmpty);
            }
            if (Sender == null)
            {
                Sender = await GetSenderAsync(settings.sender);
            }
        }

        /// <summary>
        /// Returns at once when already initialized; otherwise runs the strict check so
        /// configuration problems surface as exceptions.
        /// </summary>
        public Task AutoConfigureAsync()
        {
            if (Initialized)
                return Task.CompletedTask;
            return CheckAsync();
        }

        /// <summary>
        /// Returns the Azure AD service account of the sender's managed system, or null when no
        /// sender has been resolved or no credential exists.
        /// </summary>
        public async Task<string> GetServiceAccountAsync()
        {
            if (Sender == null)
                return null;
            var tenantId = Sender.GetManagedSystemId();
            return await GetServiceAccountAsync(tenantId, serviceType.azureAD);
        }

        private async Task<GraphObject> TryGetSenderAsync(string address)
        {
            try
            {
                return await GetSenderAsync(address);
            }
            catch (Exception ex)
            {
                // Logged at info level only, because this path is used during initialization where
                // failure just leaves the connector uninitialized.
                logger.Info("Unable to retrieve sender " + address, ex);
            }
            return null;
        }

        private async Task<GraphObject> GetSenderAsync(string address)
        {
            var sender = await identityLookup.LookupUserAsync(address);
            if (sender == null)
            {
                logger.Warn("Unable to find a user by address " + settings.sender);
                throw new NotFoundException(Resources::Errors.Alerts_SenderNotFound, settings.sender);
            }
            // Exchange Online credentials are optional. Without them the mailbox probe is skipped
            // and only the folder check below runs.
            string exoAccount = await GetServiceAccountAsync(sender.GetManagedSystemId(), serviceType.exchangeOnline);

            if (exoAccount != null)
            {
                try
                {
                    var path = GraphPath.Build(GraphPath.MsGraphTenants, sender.GetManagedSystemId(), "exchange", "mailbox", sender.GetId());
                    var mailbox = await requestService.GetAsync(path, new[] { Schema.Contracts.Constants.PropName.ObjectName });
                    logger.Info($"Mailbox '{mailbox}' was found");
                }
                catch (Exception ex)
                {
                    logger.Info("Unable to access mailbox '" + address + "' Service account: " + exoAccount, ex);
                    // Not-found errors get a specific message. When the sender address is itself
                    // the Exchange service account (e.g. both "alerts@contoso"), the message
                    // points to a license check. Other errors report the service account and the
                    // original message.
                    if (ex is NotFoundException)
                    {
                        if (address.Equals(exoAccount, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new NotFoundException(Resources::Errors.Alerting_MailboxNotFoundCheckLicense, address);
                        }
                        throw new NotFoundException(Resources::Errors.Alerting_MailboxNotFound, address);
                    }
                    throw new NotFoundException(
                        string.Format(Resources::Errors.Alerting_MailboxAccessFailed, address, exoAccount, ex.Message));
                }
            }
            else
            {
                logger.Info("Cannot check mailbox '" + address + "' presence since no EXO credentials are configured");
            }
            try
            {
                var folder = await requestService.SearchFirstAsync(GraphPath.Build(sender.GetObjectPath(), Schema.Contracts.Constants.PropName.MailFolders));
                // A null first folder is logged but still counts as success, and the sender is
                // returned.
                if(folder == null)
                {
                    // Should not happed. Weird
                    logger.Warn("Unable to access mailbox '" + address + "' folders");
                    return sender;
                }
                logger.Info("Mailbox '" + address + "' folders are accessible");
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to access mailbox '" + address + "' folders", ex);
                // With no Azure AD service account the original exception is rethrown unchanged.
                // Otherwise it is translated into a message naming that account.
                var serviceAccount = await GetServiceAccountAsync(sender.GetManagedSystemId(), serviceType.azureAD);
                if (serviceAccount == null)
                    throw;
                // Access-denied messages apply only when the sender is a different mailbox than
                // the service account. Forbidden status and a missing store object map to two
                // distinct Forbidden errors, and everything else becomes a generic access failure.
                if (!address.Equals(serviceAccount, StringComparison.OrdinalIgnoreCase))
                {
                    if (ex is Common.Contracts.Exceptions.StatusCodeException scex && scex.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        throw new ForbiddenException(string.Format(Resources::Errors.Alerting_MailboxAccessDenied, address, serviceAccount), Common.Contracts.Exceptions.ExceptionSource.EXO);
                    }
                    if (ex is StoreObjectNotFoundException)
                    {
                        throw new ForbiddenException(string.Format(Resources::Errors.Alerting_MailboxNoAccess, address, serviceAccount), Common.Contracts.Exceptions.ExceptionSource.EXO);
                    }
                }
                throw new NotFoundException(
                    string.Format(Resources::Errors.Alerting_MailboxAccessFailed, address, serviceAccount, ex.Message));
            }
            return sender;
        }

        /// <summary>
        /// Any exception from the credential service, as well as a null credential, yields null, so
        /// callers treat the tenant as having no service account.
        /// </summary>
        private async Task<string> GetServiceAccountAsync(string tenantId, serviceType serviceType)
        {
            try
            {
                var credentials = await credentialService.GetTenantCredentialAsync(tenantId, serviceType);
                return credentials?.AccountName;
            }
            catch (Exception)
            {
                // Expected in the case if a connector is created for a tenant 
                // that was not yet added to the Service-Infra
                return null;
            }
        }
    }
}
