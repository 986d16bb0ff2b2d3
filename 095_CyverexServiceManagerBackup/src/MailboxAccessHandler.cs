namespace Cyverex.ServiceManager.Backup;

using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Microsoft.Extensions.Options;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Logging.Contracts;
using log4net;

[SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1505:OpeningBracesMustNotBeFollowedByBlankLine", Justification = "File scoped namespaces has this")]
public class MailboxAccessHandler : DefaultAccessHandler
{
    private readonly IQueryFactory queryFactory;
    private readonly RestoreSettings restoreSettings;
    private readonly IExchangeHelper exchangeHelper;
    private readonly ILastStateReader lastStateReader;
    private readonly IRestorer lastStateRestorer;
    private readonly IAzureSyncRunner azureSync;
    private readonly IHybridService hybridService;
    private readonly IAnnotationLookup annotationLookup;
    private readonly IAwaiter awaiter;

    public MailboxAccessHandler(
        IRequestService requestService,
        ILiveEntityReader liveEntityReader,
        IEntityAdapter entityAdapter,
        ILiveObjectAccessor objectAccessor,
        IContainedRestorer containedRestorer,
        IQueryFactory queryFactory,
        IOptions<RestoreSettings> settings,
        IExchangeHelper exchangeHelper,
        IUndeleteService undeleteService,
        ILastStateReader lastStateReader,
        IRestorer lastStateRestorer,
        IAzureSyncRunner azureSync,
        IHybridService hybridService,
        IAnnotationLookup annotationLookup,
        IRecycleBin recycleBin,
        IAwaiter awaiter,
        ILog logger)
        : base(
            liveEntityReader,
            recycleBin,
            requestService,
            entityAdapter,
            containedRestorer,
            objectAccessor,
            undeleteService,
            logger)
    {
        this.queryFactory = queryFactory;
        this.awaiter = awaiter;
        this.exchangeHelper = exchangeHelper;
        this.lastStateReader = lastStateReader;
        this.lastStateRestorer = lastStateRestorer;
        this.azureSync = azureSync;
        this.hybridService = hybridService;
        this.annotationLookup = annotationLookup;

        // Missing options fall back to default RestoreSettings, so the timeouts are never read
        // from a null value.
        this.restoreSettings = settings?.Value ?? new RestoreSettings();
    }

    public override async Task<bool> IsResponsibleAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        var type = storedObject.GetObjectType();

        if (StringComparer.OrdinalIgnoreCase.Equals(type, "microsoft.exo.mailbox"))
        {
            return true;
        }

        if (StringComparer.OrdinalIgnoreCase.Equals(type, "microsoft.graph.user"))
        {
            // If user exists, don't do special handling
            if (await this.liveEntityReader.TryGetAsync(storedObject.GetOriginalPath(), true)
                is not null)
            {
                return false;
            }

            // if the stored user is a real user (with a mailbox)
            // then we'll intervene.
            var storedMbx = await this.ReadStoredUserMailboxAsync(storedObject);
            if (storedMbx is not null)
            {
                this.logger.Info($"Access user with a mailbox. Mbx: {storedObject} Mbx deleted time: {storedMbx.Get("deletedDateTime")}");
            }
            return storedMbx is not null;
        }

        return false;
    }

    public override async Task<ProtectedObject> AccessObjectAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        var type = storedObject.GetObjectType();

        if (StringComparer.OrdinalIgnoreCase.Equals(type, "microsoft.exo.mailbox"))
        {
            return await this.AccessMailboxAsync(storedObject, restoreCtx, accessFlags);
        }

        if (StringComparer.OrdinalIgnoreCase.Equals(type, "microsoft.graph.user"))
        {
            return await this.AccessUserAsync(storedObject, restoreCtx, accessFlags);
        }

        return default;
    }

    private async Task<ProtectedObject> AccessUserAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        // user -> mailbox
        var storedMbx = await this.ReadStoredUserMailboxAsync(storedObject);

        // Add mailbox request to context under the user
        var mbxRequest = await this.PrepareMailboxRestoreAsync(storedMbx, restoreCtx);

        // Try to figure out if we're trying to restore a hard deleted user
        // whose mailbox is still available.
        var isHardDeleted = await this.IsHardDeletedUserAsync(storedObject);
        // A user that is neither live nor soft deleted only blocks recreation when a mailbox still
        // exists under the user's id. A hard-deleted user without a mailbox goes through the
        // normal recreate path.
        if (isHardDeleted)
        {
            isHardDeleted = await this.TryGetMailboxAsync(this.CreateMailboxPath(storedObject)) is not null;
        }

        // The user can't be recreated while the mailbox is still there:
        if (isHardDeleted)
        {
            throw new BadRequestException(
                string.Format(Errors.Restore_UserCreateFailedNonDeletedMailbox,
                    storedObject.GetObjectName()));
        }

        // Default procedure will restore missing user.
        // Note: Graph object was adapted with EnrichIfNeeded
        var user = await base.AccessObjectAsync(storedObject, restoreCtx, accessFlags);

        // Trying to restore the license to avoid mailbox undelete issues
        await this.exchangeHelper.RestoreLicenseAsync(user, restoreCtx);

        // In the user flow, a mailbox that never appears is reported as an error but does not fail
        // the user restore; the mailbox properties are then skipped.
        GraphObject? liveMailbox = null;
        try
        {
            liveMailbox = await this.WaitForMailboxAsync(storedMbx, user.Live, restoreCtx);
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Failed to access mailbox '{storedMbx.GetObjectName()}'", ex);
            await restoreCtx.ReportErrorAsync(new RestoreReportItem(storedMbx),
                string.Format(Errors.Restore_UserMailboxNotAvailable, storedMbx.GetObjectName(), ex.Message),
                ex);
        }

        // Restore mailbox properties
        if (liveMailbox is not null)
        {
            await this.RestoreMailboxPropsAsync(mbxRequest, user.Live, liveMailbox, restoreCtx);
        }
        return user;
    }

    private async Task<ProtectedObject> AccessMailboxAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        var mbxPath = this.queryFactory.CreatePath(storedObject.GetOriginalPath());
        var originalExchangeGuid = storedObject.Get("exchangeGuid", Guid.Empty);
        this.logger.Info($"Accessing mbx {storedObject} Exchange Guid: {originalExchangeGuid}");

        // 0) check if the mailbox is alive:
        var mailbox = await this.TryGetMailboxAsync(mbxPath);
        if (mailbox is not null)
        {
            this.logger.Info($"Mailbox is alive: {storedObject}");
            return new ProtectedObject(mailbox, storedObject, ObjectAccessResult.Alive);
        }

        // Add mailbox request to context under the user
        var mbxRequest = await this.PrepareMailboxRestoreAsync(storedObject, restoreCtx);

        // 1) figure out the original user first
        // 1a) add also in childcontext the user because we use hybrid sync
        var user = await this.AccessMailboxUserAsync(mbxPath.LastKey, accessFlags, restoreCtx);

        // 2) figure out the original mailbox. Now it's possible that the user is restored,
        // but the mailbox is not back yet.
        mbxPath = this.CreateMailboxPath(user.Live);
        mailbox = await this.TryGetMailboxAsync(mbxPath);

        // If the mailbox is already alive with the user
        // then we should not attempt to undelete it,
        // because it would cause problems with Exchange usage locations (migration-wave, etc.).
        if (mailbox is not null)
        {
            this.logger.Warn($"Mailbox is available [1]: {mailbox} User: {user} Exchange Guid: {mailbox.Get("exchangeGuid")} Original Guid: {originalExchangeGuid}");
            // When a mailbox already came back with the user, the stored state is switched to the
            // backup entry of that user's mailbox. This makes the later reset wait and the
            // returned object match the live mailbox.
            storedObject = await this.lastStateReader.ReadByOriginalIdAsync("microsoft.exo.mailbox", user.Live.GetOriginalId(), null);
        }

        // Trying to restore the license to avoid mailbox undelete issues.
        // This needs to be done for the found mailbox-user.
        await this.exchangeHelper.RestoreLicenseAsync(user, restoreCtx);

        // Waiting for mailbox:
        // Possibly we can find the mailbox right away,
        // or it might need to be undeleted first:
        mailbox = await this.WaitForMailboxAsync(storedObject, user.Live, restoreCtx);

        // Restoring mailbox properties:
        await this.RestoreMailboxPropsAsync(mbxRequest, user.Live, mailbox, restoreCtx);

        // The mailbox is read again after the properties are applied. Restored versus Recreated is
        // then decided by comparing its exchangeGuid with the stored one; an empty Guid on both
        // sides counts as Restored.
        mailbox = await this.TryGetMailboxAsync(mbxPath);
        var exchangeGuid = mailbox.Get("exchangeGuid", Guid.Empty);
        this.logger.Warn($"Mailbox restored: {mailbox} User: {user} Exchange Guid: {exchangeGuid} Original Guid: {originalExchangeGuid}");

        // If the current mailbox exchange guid doesn't match the original one,
        // the mailbox was recreated rather than restored.
        return new ProtectedObject(mailbox, storedObject, exchangeGuid == originalExchangeGuid ? ObjectAccessResult.Undeleted : ObjectAccessResult.Recreated);
    }

    private async Task<bool> IsHardDeletedUserAsync(GraphObject storedUser)
    {
        // 1) check if user is still alive
        if (await this.liveEntityReader.TryGetAsync(storedUser.GetOriginalPath(), true) is not null)
        {
            return false;
        }

        // 2) check if the user is soft deleted
        var isSoftDeleted = await this.recycleBin.IsSoftDeletedAsync(storedUser.GetOriginalPath());

        return !isSoftDeleted;
    }

    private async Task RestoreMailboxPropsAsync(RestoreRequest mbxRestoreRequest, GraphObject liveUser, GraphObject liveMailbox, RestoreContext restoreCtx)
    {
        // wait until exchange know about the mailbox license:
        await this.WaitMailboxLicenseAsync(liveUser, liveMailbox, restoreCtx);

        // make sure all stale remote mailboxes are removed
        await this.CheckRemoteMailboxesAsync(liveUser, restoreCtx);

        // path down trustees in the object passed to the Reset
        var storedOnPremsExternalId = mbxRestoreRequest.LastState.Get("externalDirectoryObjectId", string.Empty);
        var liveOnPremsExternalId = liveMailbox.Get("externalDirectoryObjectId", string.Empty);
        // When the stored and live external directory ids differ, trustee references in the last
        // state are rewritten from the old id to the new one before the permissions are reapplied.
        if (storedOnPremsExternalId != liveOnPremsExternalId)
        {
            this.exchangeHelper.UpdateTrustees(mbxRestoreRequest.LastState, storedOnPremsExternalId, liveOnPremsExternalId);
        }

        // Restore mailbox permissions (+ some settings)
        // Tricky about mailbox properties is that, usually
        // are anyway not available in the Graph object.
        // Probably some values could be contained in prior
        // revisions, but it's hard to say...
        await this.lastStateRestorer.RestoreAsync(mbxRestoreRequest, liveMailbox, restoreCtx);
    }

    private async Task WaitMailboxLicenseAsync(GraphObject user, GraphObject mailbox, RestoreContext restoreCtx)
    {
        // The license wait happens only when the plan is enabled for the user and the mailbox does
        // not yet report SKUAssigned.
        if (await this.exchangeHelper.IsPlanEnabledAsync(user.GetManagedSystemId(), user.GetOriginalId()) &&
            !mailbox.Get("SKUAssigned", false))
        {
            await restoreCtx.ActionContext.Messages.ReportAsync(
                string.Format(Messages.Restore_MbxLicenseWait, mailbox.GetObjectName()));
            await this.exchangeHelper.WaitLicenseAsync(mailbox, restoreCtx);
        }
    }

    private async Task<RestoreRequest> PrepareMailboxRestoreAsync(GraphObject storedObject, RestoreContext restoreCtx)
    {
        var pointInTime = restoreCtx.GetRollbackTime(storedObject);
        // MailboxAdditionalProperties, like:
        // - ExchangeGuid
        // - ExternalDirectoryObjectId
        // - LEGACYEXCHANGEDN
        // - PersistedCapabilities
        // - IsSharedMailbox
        // - IsRoomMailbox
        // Those are not available in the graph objects, they need to
        // be read from the api,
        var mbxMetadata = await this.exchangeHelper.CollectMailboxMetadataAsync(storedObject, pointInTime);
        return await this.lastStateRestorer.PrepareRestoreAsync(storedObject, pointInTime, restoreCtx, mbxMetadata);
    }

    private async Task<GraphObject?> TryGetMailboxAsync(IRequestPath path)
    {
        var mailbox = await this.liveEntityReader.TryGetAsync(path, true);

        if (mailbox is not null)
        {
            this.logger.Info($"Mailbox is available: {mailbox}");
        }
        else
        {
            this.logger.Warn($"Mailbox is not available: {path}");
        }

        return this.entityAdapter.AdaptEntity(mailbox);
    }

    private async Task<GraphObject?> TryUndeleteMailboxAsync(GraphObject user, GraphObject storedMailbox, RestoreContext restoreCtx)
    {
        var mbxPath = GraphPath.Build(GraphPath.MsGraphTenants, user.GetManagedSystemId(), "exchange", "mailbox", user.GetOriginalId());

        // "When secondary object is deleted, primary object is also soft deleted. Thus, reference to primary object is lost." (MSYNCPRT-8419)
        // He's talking about primary user & secondary mailbox though.
        //
        // "However, when primary object is deleted, secondary object is just hard deleted. (MSYNCPRT-9508)
        //
        // DANGER ZONE [1]
        //
        // The directly attached mailbox is ALREADY soft deleted
        // which prevents any undelete for the user. Need to use the stored "exchangeGuid" when there is no directly
        // attached mailbox to be found:
        //
        // Following hack is required because of the MSYNCPRT-9508.
        // Also the restore resources are misleading because it says it might fail in some cases.
        // However, this hack is required when mbx is NOT soft deleted for a user.
        //
        var deletedMbx = await this.recycleBin.TryGetSoftDeletedAsync(mbxPath);
        // The first lookup uses the user's original id as the mailbox key. When nothing is soft
        // deleted under it, the stored exchangeGuid is tried as the key instead.
        if (deletedMbx is null)
        {
            // Let's try the secondary "exchangeId" reference:
            var exchangeGuid = storedMailbox.Get("exchangeGuid").ToString();
            if (!exchangeGuid.IsEmpty())
            {
                // Try again based on the exchange guid instead of object id path
                mbxPath = GraphPath.Build(GraphPath.MsGraphTenants, user.GetManagedSystemId(), "exchange", "mailbox", exchangeGuid);
                deletedMbx = await this.recycleBin.TryGetSoftDeletedAsync(mbxPath);
            }
        }

        try
        {
            // Directory-synced mailboxes are never undeleted here; only cloud mailboxes found in
            // the recycle bin are reverted.
            if (deletedMbx is not null && !deletedMbx.Get("isDirSynced", false))
            {
                this.logger.Warn($"Trying to undelete mbx {mbxPath}");
                await restoreCtx.ActionContext.Messages.ReportAsync(Messages.Jobs_RestoreMailboxUndelete, deletedMbx.GetObjectName());

                // we found the deletedMailbox deleted thru user deletion...
                // let's revert this:
                var undeleted = await this.recycleBin.UndeleteAsync(mbxPath, null, restoreCtx.ActionContext.CancellationToken);
                if (undeleted is not null)
                {
                    this.logger.Warn($"Undeleted mailbox {undeleted}");
                    return this.entityAdapter.AdaptEntity(undeleted);
                }
            }
            else
            {
                this.logger.Warn($"No attempt to undelete mbx {mbxPath} {deletedMbx}");
            }
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Failed to undelete mbx {mbxPath}", ex);
            await restoreCtx.ActionContext.Messages.ReportAsync(Messages.Restore_MailboxUndeleteFailed, deletedMbx?.GetObjectName());
        }

        // Try once again
        return await this.TryGetMailboxAsync(this.queryFactory.CreatePath(mbxPath));
    }

    private async Task<GraphObject> ReadStoredUserMailboxAsync(GraphObject user)
    {
        // Try to find a stored mailbox that matches the user exactly:
        var mailbox = await this.lastStateReader.TryReadByOriginalIdAsync("microsoft.exo.mailbox", user.GetOriginalId());

        if (mailbox is null)
        {
            var upn = user.Get("userPrincipalName", string.Empty);
            // This falls back to matching the user's UPN against either the stored
            // userPrincipalName or the primarySmtpAddress. The UPN is escaped so that quotes in it
            // cannot break the filter.
            var filter = $"userPrincipalName eq '{UriHelper.EscapeValue(upn)}' or primarySmtpAddress eq '{UriHelper.EscapeValue(upn)}'";
            mailbox = await this.lastStateReader.FindFirstAsync("microsoft.exo.mailbox", filter);
        }

        return mailbox;
    }

    private async Task<ProtectedObject> AccessMailboxUserAsync(string userId, LiveAccessFlags accessFlags, RestoreContext restoreCtx)
    {
        try
        {
            // read :/users/<original id> from stored
            var storedUser = await this.lastStateReader.ReadByOriginalIdAsync("microsoft.graph.user", userId);

            // returned graph object is already adapted
            return await base.AccessObjectAsync(storedUser, restoreCtx.CreateChild(null), accessFlags);
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Unable to access a user for mailbox: {userId}", ex);
            throw;
        }
    }

    private IRequestPath CreateMailboxPath(GraphObject user)
    {
        return this.queryFactory.CreatePath(
            new[]
            {
                GraphPath.MsGraphTenants,
                user.GetManagedSystemId(),
                "exchange",
                "mailbox",
                user.GetOriginalId()
            });
    }

    private async Task CheckRemoteMailboxesAsync(GraphObject user, RestoreContext restoreContext)
    {
        // Only synced, on-premises users need a check. Errors are logged and swallowed so that a
        // failed sync never stops the mailbox restore.
        if (!user.IsSynced())
        {
            return;
        }

        try
        {
            // an on-premises user without an external id still needs to be synced
            var onPremUser = await this.hybridService.FindLiveOnPremObjectAsync(user);
            // An empty msDS_ExternalDirectoryObjectId means the on-premises object has not been
            // matched to a cloud object yet. A domain sync is started, then the code waits for the
            // id to appear.
            if (string.IsNullOrEmpty(onPremUser.Get<string>("msDS_ExternalDirectoryObjectId")))
            {
                var domainId = onPremUser.GetManagedSystemId();
                if (domainId != null)
                {
                    await restoreContext.ReportMessageAsync(Messages.Restore_SyncRemoteMailbox, user.GetObjectName());
                    await this.azureSync.StartDomainSyncAsync(new[] { domainId }, null);
                    await this.WaitExternalIdAsync(onPremUser, restoreContext);
                }
            }
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Failed to check remote mailbox for user {user}: {ex.Message}");
        }
    }

    /// <summary>
    /// Users might not be immediately available after restore, and
    /// graph api may even return different objects due to all the internal replication
    /// and cache requirements. In an idle environments these are usually available almost instantly.
    /// </summary>
    private async Task<GraphObject> WaitForMailboxAsync(GraphObject storedMailbox, GraphObject user, RestoreContext restoreCtx)
    {
        var isShared = storedMailbox.Get("isShared", false);
        var isResource = storedMailbox.Get("isResource", false);
        var isSynced = user.IsSynced();
        this.logger.Warn($"Waiting for mailbox {storedMailbox.GetObjectName()} Shared: {isShared} Resource: {isResource} Synced: {isSynced}");

        await this.CheckRemoteMailboxesAsync(user, restoreCtx);
        await restoreCtx.ReportMessageAsync(Messages.Restore_WaitMailbox, storedMailbox.GetObjectName());
        var waitTimeout = this.restoreSettings.PostCreateWaitTimeout;

        // tight timeout when waiting for the mbx to be available first time:
        var mbxPath = this.CreateMailboxPath(user);
        // The first wait uses a third of PostCreateWaitTimeout, for example 10 minutes of 30. This
        // leaves most of the budget for the second wait that follows an undelete attempt.
        var mailbox = await this.WaitForMailboxEntityAsync(mbxPath, restoreCtx, waitTimeout / 3, false);
        if (mailbox is null)
        {
            // Try undelete mailbox after a short wait:
            await this.TryUndeleteMailboxAsync(user, storedMailbox, restoreCtx);

            // Wait again, with full timeout:
            mailbox = await this.WaitForMailboxEntityAsync(mbxPath, restoreCtx, waitTimeout, false);
        }

        // Wait for the mailbox to be ready, so it's okay
        // to add new access etc.
        return await this.WaitForMailboxResetAsync(mailbox, storedMailbox, restoreCtx);
    }

    private async Task<GraphObject?> WaitForMailboxEntityAsync(IRequestPath mbxPath, RestoreContext restoreCtx, TimeSpan timeout, bool throwErrors)
    {
        try
        {
            // We need cas mailbox because it has all the capabilities
            var casMbxPath = GraphPath.Build(GraphPath.MsGraphTenants, mbxPath.GetTenantId(), "exchange", "casMailbox", mbxPath.LastKey);
            var casMailbox = this.entityAdapter.AdaptEntity(await this.awaiter.WaitForObjectAsync(casMbxPath, timeout, token: restoreCtx.ActionContext.CancellationToken));
            this.logger.Warn($"CAS mailbox retrieved {casMailbox}");

            // Need "recipient" object in order to access, for example,
            // mailbox.PrimarySmtpAddress:
            var recipientPath = string.Join("/",
                GraphPath.MsGraphTenants,
                mbxPath.GetTenantId(),
                "exchange",
                "recipient",
                mbxPath.LastKey);
            var recipient = this.entityAdapter.AdaptEntity(await this.awaiter.WaitForObjectAsync(recipientPath, timeout, token: restoreCtx.ActionContext.CancellationToken));
            this.logger.Warn($"Recipient retrieved {recipient}");

            // The ensures, object is actually available to caller:
            var mailbox = this.entityAdapter.AdaptEntity(
                await this.awaiter.WaitForObjectThrowAsync(mbxPath.ToString(true), timeout, cancellationToken: restoreCtx.ActionContext.CancellationToken));
            this.logger.Warn($"Mailbox retrieved {mailbox}");
            return mailbox;
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Mailbox awaiting failed. Path: {mbxPath}", ex);
            // With throwErrors false, any failure, including a timeout or cancellation, is logged
            // and turns into a null result for the caller to handle.
            if (throwErrors)
            {
                throw;
            }
            return default;
        }
    }

    private async Task<GraphObject?> WaitForMailboxResetAsync(GraphObject? liveMailbox, GraphObject storedMailbox, RestoreContext restoreCtx)
    {
        // Need to collect list of entities reset values:
        var defaultResets = new Dictionary<string, string>();

        // read reset info into the static model info:
        foreach (var propName in storedMailbox.GetPropertyNames())
        {
            var propResetDefault = this.annotationLookup.GetResetDefault("microsoft.exo.mailbox", propName);
            if (propResetDefault != null)
            {
                // TryAdd keeps the first default found for a property name, so a name the stored
                // object repeats does not throw.
                defaultResets.TryAdd(propName, propResetDefault);
            }
        }

        await restoreCtx.ReportMessageAsync(Messages.Restore_WaitMailboxDefaults, storedMailbox.GetObjectName());
        this.logger.Warn($"Waiting for mailbox props to reset to default values. {liveMailbox}");
        var mbxPath = this.queryFactory.CreatePath(liveMailbox.GetOriginalPath());

        async Task<GraphObject?> resetCheckFunc()
        {
            var mailbox = await this.TryGetMailboxAsync(mbxPath);

            bool isNotReset(GraphObject? mailbox)
            {
                // A mailbox that cannot be read counts as not ready, which makes the probe throw
                // and the awaiter try again.
                if (mailbox == null)
                {
                    return false;
                }

                foreach (var resetInfo in defaultResets)
                {
                    // A reset default of "*" accepts any live value, so that property never holds
                    // up readiness.
                    if (resetInfo.Value == "*")
                    {
                        // This is ok, any non-default value is allowed?
                        continue;
                    }

                    var propInLive = mailbox.Get(resetInfo.Key);
                    // An empty reset default counts as reached when the live value is null, an
                    // empty string or an empty list; any other value keeps the mailbox in the
                    // not-ready state.
                    if (string.IsNullOrEmpty(resetInfo.Value))
                    {
                        if (propInLive == null ||
                            (propInLive is string && string.IsNullOrEmpty(propInLive as string)) ||
                            (propInLive is IList && (propInLive as IList).Count == 0))
                        {
                            // This is ok, reset to empty:
                            continue;
                        }
                    }
                    else
                    {
                        // A non-empty reset default is compared to the live value's string form
                        // ignoring case, so "True" in live data matches a default of "true".
                        if (propInLive != null && propInLive.ToString().Equals(resetInfo.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            // This is ok:
                            continue;
                        }
                    }

                    // Else:
                    this.logger.Warn($"Mbx prop {resetInfo.Key} is not reset yet. Value: {propInLive}");
                    return false;
                }

                return true;
            }

            // Check that the mailbox is ready:
            //
            // MSYNCPRT-12120 -> previously the isReady flag was checking that
            // property values have been reset, but they may never reset to default exactly.
            // in some cases.
            if (isNotReset(mailbox))
            {
                return mailbox;
            }

            // Not ready:
            throw new NotFoundException();
        }

        // The probe returns the mailbox only once every collected reset default is satisfied and
        // throws NotFoundException otherwise, so the awaiter keeps polling until
        // ExchangeResetTimeout. A null result here means the timeout ran out, and the mailbox is
        // then read once more and returned even though its defaults have not settled.
        var mbx = await this.awaiter.WaitForObjectAsync(resetCheckFunc, this.restoreSettings.ExchangeResetTimeout, token: restoreCtx.ActionContext.CancellationToken);
        if (mbx is not null)
        {
            this.logger.Warn($"Mailbox props are reset to default values. {mbx}");
        }
        else
        {
            mbx = await this.TryGetMailboxAsync(mbxPath);
            this.logger.Warn($"Mailbox props are NOT reset to default values. {liveMailbox}");
        }

        return this.entityAdapter.AdaptEntity(mbx);
    }

    private async Task WaitExternalIdAsync(GraphObject adUser, RestoreContext restoreCtx)
    {
        // Get ExternalId from msDS_ExternalDirectoryObjectId
        // but if the hybrid state is not sync'd on this user, we'll
        // wait for the value to eventually become available.
        async Task<GraphObject?> func()
        {
            var directoryUser = await this.liveEntityReader.TryGetAsync(adUser.GetOriginalPath(), true);
            var externalId = directoryUser?.Get<string>("msDS_ExternalDirectoryObjectId");

            // Only a present external id ends the wait; a missing user or a missing id both throw,
            // so the awaiter keeps polling until PostCreateWaitTimeout.
            if (externalId is not null)
            {
                return directoryUser;
            }

            throw new NotFoundException();
        }

        // wait for external ID
        await this.awaiter.WaitForObjectAsync(func, this.restoreSettings.PostCreateWaitTimeout, token: restoreCtx.ActionContext.CancellationToken);
    }

    private DateTime GetRollbackTime(GraphObject storedEntity, RestoreContext restoreCtx)
    {
        if (restoreCtx.PointInTime.HasValue)
        {
            return restoreCtx.PointInTime.Value;
        }

        // Trying to access object that exists in many points in time, we need "most material" version
        // of the object. Material meaning that mailbox currently exists in the store. Mailbox is always
        // created with user account, so creation time is the most material version.
        //
        if (storedEntity.IsNotNullValue("deletedDateTime"))
        {
            return storedEntity.GetDeletedDateTime();
        }

        return storedEntity.GetSnapshotDateTime();
    }
}
