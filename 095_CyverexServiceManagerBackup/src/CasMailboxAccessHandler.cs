/*
 * Handles Exchange CAS mailbox objects through the mailbox they belong to: the mailbox with the
 * same key is accessed first. The CAS mailbox is then returned either as already alive or, once it
 * appears, as undeleted. Its live state is read before the mailbox access, so an existing CAS
 * mailbox is still returned when the mailbox access fails. A failure propagates only when no live
 * CAS mailbox exists, and a missing one is awaited up to the configured post-create timeout.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.Options;
using log4net;

using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;

namespace Cyverex.ServiceManager.Backup;
public class CasMailboxAccessHandler : DefaultAccessHandler
{
    private readonly IQueryFactory queryFactory;
    private readonly RestoreSettings restoreSettings;
    private readonly IAwaiter awaiter;

    public CasMailboxAccessHandler(ILiveEntityReader liveEntityReader, IRequestService requestService, IEntityAdapter entityAdapter, ILiveObjectAccessor objectAccessor, IContainedRestorer containedRestorer, IQueryFactory queryFactory, IOptions<RestoreSettings> settings, IUndeleteService undeleteService, IRecycleBin recycleBin, IAwaiter awaiter, ILog logger)
        : base(liveEntityReader, recycleBin, requestService, entityAdapter, containedRestorer, objectAccessor, undeleteService, logger)
    {
        this.queryFactory = queryFactory;
        // Missing options fall back to default RestoreSettings, which supply
        // PostCreateWaitTimeout.
        this.restoreSettings = settings?.Value ?? new RestoreSettings();
        this.awaiter = awaiter;
    }

    /// <summary>
    /// Claims every object of type casMailbox, compared case-insensitively, whatever the flags.
    /// </summary>
    public override Task<bool> IsResponsibleAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags) =>
        Task.FromResult(StringComparer.OrdinalIgnoreCase.Equals(storedObject.GetObjectType(), "microsoft.exo.casMailbox"));

    public override async Task<ProtectedObject> AccessObjectAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        var mbxPath = queryFactory.CreatePath(storedObject.GetOriginalPath());
        var liveCasMailbox = await liveEntityReader.TryGetAsync(mbxPath, true);
        try
        {
            logger.Info($"Accessing a mailbox for the CAS mailbox: {storedObject}");
            // The mailbox is accessed without the Recursively flag; the caller's other flags pass
            // through, and the path's last key serves as the mailbox's original id.
            accessFlags &= ~LiveAccessFlags.Recursively;
            await objectAccessor.AccessByOriginalIdAsync("microsoft.exo.mailbox", mbxPath.LastKey, restoreCtx.CreateChild(), accessFlags);
        }
        catch (Exception ex)
        {
            logger.Warn($"Unable to access mailbox for CAS mailbox: {storedObject}", ex);
            if (liveCasMailbox is null)
            {
                // With no live CAS mailbox there is nothing to fall back on, so the mailbox
                // failure is rethrown.
                throw;
            }
        }
        if (liveCasMailbox is not null)
        {
            logger.Info($"CAS mailbox is alive: {storedObject}");
            return new ProtectedObject(entityAdapter.AdaptEntity(liveCasMailbox, false), storedObject, ObjectAccessResult.Alive);
        }
        logger.Warn($"CAS mailbox {storedObject.GetObjectName()} is not available yet.");
        // Waits for the CAS mailbox to appear at its path, bounded by PostCreateWaitTimeout and
        // the action's cancellation token.
        liveCasMailbox = await awaiter.WaitForObjectThrowAsync(mbxPath.ToString(true), restoreSettings.PostCreateWaitTimeout, cancellationToken: restoreCtx.ActionContext.CancellationToken);
        return new ProtectedObject(entityAdapter.AdaptEntity(liveCasMailbox, false), storedObject, ObjectAccessResult.Undeleted);
    }
}
