/*
 * Holds a mail alert connector's settings and resolves and validates its sender mailbox. The
 * constructor converts the supplied graph object to the mail connector settings type. InitAsync
 * resolves the sender quietly and leaves Sender null on failure, while CheckAsync and
 * AutoConfigureAsync validate the settings and resolve the sender, letting errors reach the
 * caller. Sender resolution looks the address up as a user, then reads its Exchange Online mailbox
 * when that tenant has an Exchange Online credential, and finally reads the user's mail folders.
 * Failures become not-found or forbidden errors whose text names the address and the service
 * account. Sender is the one piece of state shared by these methods; CheckAsync resolves it only
 * while it is still null.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Alerting.Teams
{
    public class MailConnectorConfig : IMailConnectorConfig
    {
        // Dependencies
        private readonly ILog logger;
        private readonly mailConnector settings;
        private readonly IIdentityLookup identityLookup;
        private readonly IRequestService requestService;
        private readonly ICredentialService credentialService;

        public MailConnectorConfig(
            ILog logger,
            IIdentityLookup identityLookup,
            IRequestService requestService,
            ICredentialService credentialService,
            GraphObject settings)
        {
            this.logger = logger;
            this.identityLookup = identityLookup;
            this.requestService = requestService;
            this.credentialService = credentialService;
            // Converts the generic graph object to the mail connector type so the sender address
            // and recipients can be read as typed members.
            this.settings = settings.ToDerivedType<mailConnector>();
        }

        public async Task<bool> InitAsync()
        {
            // Resolution is skipped when already initialized, or when the sender address or
            // recipients are missing; for example, a sender with an empty recipient list makes
            // Configured false and the method returns false without a lookup. TryGetSenderAsync
            // swallows errors, so a failed lookup yields false rather than an exception.
            if (!Initialized && Configured)
            {
                Sender = await TryGetSenderAsync(settings.sender);
            }

            return Initialized;
        }

        public alertConnector Settings => settings;

        public System.Collections.Generic.IEnumerable<string> Recipients => settings?.recipients;

        public GraphObject Sender { get; private set; }

        /// <summary>
        /// Needs both a resolved Sender and at least one recipient; a null recipient list counts as
        /// none.
        /// </summary>
        public bool Initialized => Sender != null && Recipients?.Any() == true;

        /// <summary>
        /// Differs from Initialized only in testing the raw sender address instead of the resolved
        /// sender object.
        /// </summary>
        private bool Configured => !String.IsNullOrEmpty(settings.sender) && Recipients?.Any() == true;

        public async Task CheckAsync()
        {
            // The sender is checked before the recipients, so when both are missing the sender
            // error is the one thrown.
            if (String.IsNullOrEmpty(settings.sender))
            {
                this.logger.Warn($"Sender is missing from the connector {settings}");

                throw new NotFoundException(Errors.Alerts_SenderEmpty);
            }

            if (settings.recipients?.Any() != true)
            {
                this.logger.Warn($"Recipients are missing from the connector {settings}");

                throw new NotFoundException(Errors.Alerts_RecipientsEmpty);
            }

            // Resolution runs only while Sender is unset, and any exception from GetSenderAsync
            // propagates to the caller.
            if (Sender == null)
            {
                Sender = await GetSenderAsync(settings.sender);
            }
        }

        public Task AutoConfigureAsync()
        {
            // Once initialized no lookup is repeated; otherwise the full CheckAsync runs, which
            // can throw.
            if (Initialized)
            {
                return Task.CompletedTask;
            }

            return CheckAsync();
        }

        public async Task<string> GetServiceAccountAsync()
        {
            // Returns null until the sender has been resolved; after that, the Azure AD credential
            // name for the sender's managed system id.
            if (Sender == null)
            {
                return null;
            }

            return await GetServiceAccountAsync(Sender.GetManagedSystemId(), serviceType.azureAD);
        }

        /// <summary>
        /// Any exception is logged at info level and turned into a null sender.
        /// </summary>
        private async Task<GraphObject> TryGetSenderAsync(string address)
        {
            try
            {
                return await GetSenderAsync(address);
            }
            catch (Exception ex)
            {
                this.logger.Info("Unable to retrieve sender " + address, ex);
            }

            return null;
        }

        private async Task<GraphObject> GetSenderAsync(string address)
        {
            // The sender must exist
            var sender = await identityLookup.LookupUserAsync(address);

            // An unknown user ends resolution at once with a not-found error naming the configured
            // sender setting.
            if (sender == null)
            {
                logger.Warn("Unable to find a user by address " + settings.sender);

                throw new NotFoundException(Errors.Alerts_SenderNotFound, settings.sender);
            }

            // According to MSDN the Get Mailbox Operation must be called while an instance of PowerShell is running under the context of a user
            // 1. Not sure how to do that. 2. Even so I prefer using SendMail than using Owin impersonation.
            // https://docs.microsoft.com/en-us/previous-versions/office/exchange-server-2010/dd335209(v=exchg.80)?redirectedfrom=MSDN

            var exoAccount = await GetServiceAccountAsync(sender.GetManagedSystemId(), serviceType.exchangeOnline);

            // The mailbox read runs only when an Exchange Online credential exists for the
            // sender's managed system id; otherwise the code logs and goes on to the folder check.
            if (exoAccount != null)
            {
                // Within the context of EXO access it is simpler to just try and access the mailbox folders
                try
                {
                    // The path runs from the tenants root through the managed system id,
                    // "exchange" and "mailbox" to the user id, and only objectName is requested.
                    var mailboxPath = GraphPath.Build(
                        GraphPath.MsGraphTenants, 
                        sender.GetManagedSystemId(), 
                        "exchange", 
                        "mailbox",
                        sender.GetId());

                    var mailbox = await requestService.GetAsync(mailboxPath, new[] { "objectName" });
                       
                    logger.Info($"Mailbox '{mailbox}' was found");
                }
                catch (Exception ex)
                {
                    logger.Info($"Unable to access mailbox '{address}' Service account: {exoAccount}", ex);

                    // A not-found error while the sender is itself the Exchange Online account
                    // gives the license-check message; any other not-found gives the plain
                    // mailbox-not-found message; every other failure becomes an access-failed
                    // message carrying both names and the original message.
                    if (ex is NotFoundException)
                    {
                        if (address.Equals(exoAccount, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new NotFoundException(Errors.Alerting_MailboxNotFoundCheckLicense, address);
                        }

                        throw new NotFoundException(Errors.Alerting_MailboxNotFound, address);
                    }

                    throw new NotFoundException(string.Format(Errors.Alerting_MailboxAccessFailed, address, exoAccount, ex.Message));
                }
            }
            else
            {
                logger.Info($"Cannot check mailbox '{address}' presence since no EXO credentials are configured");
            }

            // Try access the user mailbox folders to see if it has one
            try
            {
                // A null result for the user's mailFolders only logs a warning and does not stop
                // the sender being returned.
                var mailFolders = await requestService.SearchFirstAsync(GraphPath.Build(sender.GetObjectPath(), "mailFolders"));

                if (mailFolders == null)
                {
                    this.logger.Warn($"Unable to access mailbox '{address}' folders");
                }
                else
                {
                    this.logger.Info($"Mailbox '{address}' folders are accessible");
                }
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Unable to access mailbox '{address}' folders", ex);

                // The Azure AD service account decides the error wording; with no such account,
                // the original exception is rethrown unchanged by the bare throw.
                var serviceAccount = await GetServiceAccountAsync(sender.GetManagedSystemId(), serviceType.azureAD);

                if (serviceAccount == null)
                {
                    throw;
                }

                // Only when the sender differs from the service account are forbidden errors
                // raised: a 403 gives access-denied and a missing store object gives no-access,
                // both tagged with the Exchange Online source. For example, sender alerts@a and
                // account admin@a with a 403 give a ForbiddenException. Every other case falls
                // through to access-failed.
                if (!address.Equals(serviceAccount, StringComparison.OrdinalIgnoreCase))
                {
                    if (ex is StatusCodeException sce && sce.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new ForbiddenException(
                            string.Format(Errors.Alerting_MailboxAccessDenied, address, serviceAccount), 
                            ExceptionSource.EXO);
                    }
                    else if (ex is StoreObjectNotFoundException)
                    {
                        throw new ForbiddenException(
                            string.Format(Errors.Alerting_MailboxNoAccess, address, serviceAccount), 
                            ExceptionSource.EXO);
                    }
                }

                throw new NotFoundException(
                    string.Format(Errors.Alerting_MailboxAccessFailed, address, serviceAccount, ex.Message));
            }

            return sender;
        }

        private async Task<string> GetServiceAccountAsync(string tenantId, serviceType serviceType)
        {
            try
            {
                // Any exception from the credential service is swallowed and null is returned, so
                // callers treat a failed lookup the same as having no credential.
                var credential = await this.credentialService.GetTenantCredentialAsync(tenantId, serviceType);

                return credential?.Credential?.GetName();
            }
            catch (Exception) { }

            return null;
        }
    }
}
