/*
 * Restores a deleted user that had a mailbox by reactivating the mailbox from the recycle bin,
 * which brings back a user object with a new id. Users without a mailbox, or whose mailbox path
 * yields null, go to the default creation of the base class. CreateMailboxEnabledAsync first finds
 * the stored mailbox record of the user, then the matching deleted mailbox by Exchange GUID,
 * original id or UPN. Under locks on the user and mailbox types it activates that mailbox, waits
 * for the resulting user and binds the stored user to it. Activation retries with numbered names
 * while Exchange reports a name conflict.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;
namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Creation handler for microsoft.graph.user only; CreateAsync returns null for any other type.
    /// </summary>
    public class AzureUserCreationHandler : DefaultCreationHandler
    {
        private readonly IAwaiter awaiter;
        private readonly RestoreSettings settings;

        public AzureUserCreationHandler(
            ILiveEntityReader liveEntityReader,
            IEntityAdapter entityAdapter,
            IRequestService requestService,
            ILastStateWriter lastStateWriter,
            ILastStateReader lastStateReader,
            IRestoreTracker restoreTracker,
            IAwaiter awaiter,
            IOptions<RestoreSettings>? settings,
            ILog logger)
            : base(
                liveEntityReader,
                entityAdapter,
                requestService,
                lastStateWriter,
                lastStateReader,
                restoreTracker,
                logger)
        {
            this.awaiter = awaiter;
            // When no options are supplied, a default RestoreSettings is used, so
            // PostCreateWaitTimeout is always available.
            this.settings = settings?.Value ?? new RestoreSettings();
        }

        public override async Task<ProtectedObject?> CreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
        {
            if (!target.LastState.IsObjectType("microsoft.graph.user"))
            {
                return null;
            }

            // The mailbox route is tried first; a null result from it lets the base class create
            // an ordinary user.
            return await this.CreateMailboxEnabledAsync(target, context) ??
                await base.CreateAsync(target, entityUpdate, context);
        }

        #region Mailbox

        private async Task<ProtectedObject?> CreateMailboxEnabledAsync(CreationTarget target, RestoreContext context)
        {
            var storedUser = target.LastState;
            var storedMbx = await this.ReadStoredMailboxAsync(target.LastState);

            // User is not mailbox enabled, nothing to activate
            if (storedMbx == null)
            {
                return null;
            }

            var mailbox = await this.GetDeletedMailboxAsync(storedMbx, storedUser);
            if (mailbox == null)
            {
                return null;
            }

            // Both locks are keyed by managed system and object type. The user is checked again at
            // its original path inside them, so a user that already exists is returned instead of
            // being activated a second time.
            using (await this.lastStateWriter.LockAsync(storedUser.GetManagedSystemId(), storedUser.GetObjectType(), context.ActionContext.CancellationToken))
            using (await this.lastStateWriter.LockAsync(mailbox.GetManagedSystemId(), mailbox.GetObjectType(), context.ActionContext.CancellationToken))
            {
                var created = await this.liveEntityReader.TryGetAsync(storedUser.GetOriginalPath());
                if (created is null)
                {
                    var activated = await this.ActivateMailboxAsync(mailbox, storedMbx, target.LastState, context);
                    // Activation might fail for different reasons
                    if (activated is null)
                    {
                        this.logger.Warn($"Unable to activate mailbox {mailbox}. Falling back to a regular user creation");
                        return null;
                    }

                    // Mailbox activation would bring a new instance of user object (different OID)
                    var createdPath = GraphPath.Build(target.Path, activated.Get<string>("externalDirectoryObjectId", string.Empty));
                    created = await awaiter.WaitForObjectThrowAsync(createdPath, settings.PostCreateWaitTimeout, cancellationToken: context.ActionContext.CancellationToken);
                    storedUser = await this.BindAsync(storedUser, created);
                }
                else
                {
                    this.logger.Info($"Object {created} is already created.");
                }

                // If adapting yields null, the stored user record stands in as the live object in
                // the result.
                created = entityAdapter.AdaptEntity(created) ?? storedUser;

                return new ProtectedObject(created, storedUser, ObjectAccessResult.Recreated);
            }
        }

        /// <summary>
        /// Looks first by the user's original id. If nothing is found, it takes the first stored
        /// mailbox whose userPrincipalName or primarySmtpAddress equals the user's UPN; a missing
        /// UPN becomes an empty string in the filter.
        /// </summary>
        private async Task<GraphObject?> ReadStoredMailboxAsync(GraphObject user)
        {
            var storedMbx = await this.lastStateReader.TryReadByOriginalIdAsync("microsoft.exo.mailbox", user.GetOriginalId());
            if (storedMbx is null)
            {
                var upn = user.Get("userPrincipalName", string.Empty);
                var mbxFilter = $"userPrincipalName eq '{UriHelper.EscapeValue(upn)}' or primarySmtpAddress eq '{UriHelper.EscapeValue(upn)}'";
                storedMbx = await this.lastStateReader.FindFirstAsync("microsoft.exo.mailbox", mbxFilter);
            }

            return storedMbx;
        }

        /// <summary>
        /// Tries three recycleBin mailbox paths in order and returns the first hit. The order is:
        /// exchangeGuid, then the stored mailbox's original id, then the user's UPN. Any exception
        /// is logged and yields null.
        /// </summary>
        private async Task<GraphObject?> GetDeletedMailboxAsync(GraphObject storedMailbox, GraphObject user)
        {
            try
            {
                GraphObject? mailbox = null;

                // Try with the Exchange GUID first if exists
                var exId = storedMailbox.Get("exchangeGuid", Guid.Empty);
                // Guid.Empty is the default for a missing exchangeGuid, so this step is skipped
                // for records that do not have one.
                if (exId != Guid.Empty)
                {
                    var mbxPath = GraphPath.Build(GraphPath.MsGraphTenants, user.GetManagedSystemId(), "recycleBin", "mailbox", exId.ToString());

                    this.logger.Info($"Getting mbx by Exchange Guid {exId} Mbx: {storedMailbox}");
                    mailbox = await liveEntityReader.TryGetAsync(mbxPath);
                    if (mailbox != null)
                    {
                        return mailbox;
                    }
                }

                // Try with the external ID
                var mbxIdPath = GraphPath.Build(GraphPath.MsGraphTenants, user.GetManagedSystemId(), "recycleBin", "mailbox", storedMailbox.GetOriginalId());

                this.logger.Info($"Getting mbx by External ID {storedMailbox.GetOriginalId()} Mbx: {storedMailbox}");
                mailbox = await liveEntityReader.TryGetAsync(mbxIdPath);

                if (mailbox != null)
                {
                    return mailbox;
                }
                else
                {
                    var upn = user.Get<string?>("userPrincipalName");

                    // A null or empty UPN skips the last lookup and ends with null.
                    if (!string.IsNullOrEmpty(upn))
                    {
                        this.logger.Info($"Getting mbx by UPN {upn} Mbx: {storedMailbox}");

                        var upnIdPath = GraphPath.Build(GraphPath.MsGraphTenants, user.GetManagedSystemId(), "recycleBin", "mailbox", upn);
                        mailbox = await liveEntityReader.TryGetAsync(upnIdPath);

                        return mailbox;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error($"Failed to find a deleted mailbox", ex);
            }

            return null;
        }

        /// <summary>
        /// Activates the mailbox at a recycleBin path keyed by the user's original id, using the
        /// deleted mailbox's exchangeGuid and the user's displayName and UPN. It then waits for the
        /// resulting mailbox, binds the stored mailbox record to it and reports it as undeleted.
        /// Any failure, including cancellation and the NotFoundException for a null activation
        /// result, is rethrown as BadRequestException with the mailbox name and the inner message.
        /// </summary>
        private async Task<GraphObject?> ActivateMailboxAsync(GraphObject mailbox, GraphObject storedMbx, GraphObject user, RestoreContext context)
        {
            try
            {
                context.ActionContext.ThrowIfCancellationRequested();

                await context.ActionContext.Messages.ReportAsync(Messages.Jobs_RestoreMailboxUndelete, storedMbx.GetObjectName());

                var newMbxPath = GraphPath.Build(GraphPath.MsGraphTenants, mailbox.GetManagedSystemId(), "recycleBin", "mailbox", user.GetOriginalId());
                var exchangeGuid = mailbox.Get("exchangeGuid")!.ToString()!;
                var displayName = user.Get("displayName")?.ToString();
                var upn = user.Get("userPrincipalName")?.ToString();
                var attached = await this.ActivateMailboxAsync(newMbxPath, exchangeGuid, displayName, upn);
                if (attached == null)
                {
                    this.logger.Error($"Unable to get activated mailbox {mailbox} User: {user}");
                    throw new NotFoundException();
                }

                // Prefers the path that the object reports itself; otherwise the path is built
                // under exchange/mailbox from its id.
                var mbxPath = attached?.GetObjectPath() ?? GraphPath.Build(GraphPath.MsGraphTenants, mailbox.GetManagedSystemId(), "exchange", "mailbox", attached!.GetId());

                attached = await awaiter.WaitForObjectThrowAsync(mbxPath, settings.PostCreateWaitTimeout, cancellationToken: context.ActionContext.CancellationToken);

                storedMbx = await this.BindAsync(storedMbx, attached);
                attached = this.entityAdapter.AdaptEntity(attached);

                await context.ReportUndedeletedAsync(new RestoreReportItem(attached));

                return attached;
            }
            catch (Exception ex)
            {
                this.logger.Error($"Failed to activate deleted mailbox", ex);
                throw new BadRequestException(string.Format(Errors.Restore_UserCreateFailedMaiboxFailed, storedMbx.GetObjectName(), ex.Message));
            }
        }

        /// <summary>
        /// Calls the activateMailbox action under mbxPath, first with the plain display name. Only
        /// ExchangeNameAlreadyExistsException triggers a retry; every other exception propagates at
        /// once. At most seven calls are made before the conflict is rethrown.
        /// </summary>
        private async Task<GraphObject?> ActivateMailboxAsync(string mbxPath, string exchangeId, string? displayName, string? upn)
        {
            string? name = displayName;
            var idxAttempt = 0;

            while (true)
            {
                try
                {
                    var activationData = new Dictionary<string, object?>
                    {
                        { "exchangeId", exchangeId },
                        { "name", name },
                        { "userPrincipalName", upn }
                    };

                    this.logger.Info($"Activating mailbox {upn} Guid: {exchangeId}");

                    return await requestService.ExecuteActionAsync(GraphPath.Build(mbxPath, "cyverex.graph.activateMailbox"), activationData) as GraphObject;
                }
                catch (ExchangeNameAlreadyExistsException)
                {
                    // Re-activate with a name that will not conflict with existing objects.
                    if (idxAttempt > 5)
                    {
                        throw;
                    }

                    // Example: for displayName "Sales", the first conflict gives "Sales (2)" and
                    // the next "Sales (3)", up to "Sales (7)". A conflict on the seventh call is
                    // rethrown.
                    name = $"{displayName} ({idxAttempt + 2})";
                    this.logger.Warn($"Retrying with another mailbox name {name}");
                }

                ++idxAttempt;
            }
        }

        #endregion
    }
}
