/*
 * Base restore access: finds the live counterpart of a backed-up graph object and tries to bring
 * it back when it is gone. AccessObjectAsync reads the object at its original path and returns it
 * as Alive. A 404 passes it to AccessDeletedObjectAsync, which tries, in order, recreating it
 * under its parent entity, undeleting it from the recycle bin, and recreating it, each step gated
 * by the caller's flags. Subclasses reuse the protected services and helpers and override
 * IsResponsibleAsync and AccessObjectAsync for specific types.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;

namespace Cyverex.ServiceManager.Backup;
public class DefaultAccessHandler : IAccessHandler
{
    protected readonly ILog logger;
    protected readonly IRecycleBin recycleBin;
    protected readonly IRequestService requestService;
    protected readonly IEntityAdapter entityAdapter;
    protected readonly ILiveObjectAccessor objectAccessor;
    protected readonly IContainedRestorer containedRestorer;
    protected readonly IUndeleteService undeleteService;
    protected readonly ILiveEntityReader liveEntityReader;

    public DefaultAccessHandler(ILiveEntityReader liveEntityReader, IRecycleBin recycleBin, IRequestService requestService, IEntityAdapter entityAdapter, IContainedRestorer containedRestorer, ILiveObjectAccessor objectAccessor, IUndeleteService undeleteService, ILog logger)
    {
        this.logger = logger;
        this.entityAdapter = entityAdapter;
        this.requestService = requestService;
        this.objectAccessor = objectAccessor;
        this.containedRestorer = containedRestorer;
        this.undeleteService = undeleteService;
        this.recycleBin = recycleBin;
        this.liveEntityReader = liveEntityReader;
    }

    /// <summary>
    /// Claims every object, whatever the flags.
    /// </summary>
    public virtual Task<bool> IsResponsibleAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        return Task.FromResult(true);
    }

    public virtual async Task<ProtectedObject> AccessObjectAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        try
        {
            logger.Info($"Accessing object: {storedObject}");
            var live = await liveEntityReader.GetAsync(storedObject.GetOriginalPath());
            return new ProtectedObject(entityAdapter.AdaptEntity(live, true), storedObject, ObjectAccessResult.Alive);
        }
        catch (StatusCodeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Only not-found is treated as deletion; any other read error propagates unchanged.
            logger.Info($"Attempting to undelete object: {storedObject}");
            var accessed = await AccessDeletedObjectAsync(storedObject, accessFlags, restoreCtx);
            if (accessed is null)
            {
                // When no route produced an object, the original not-found exception is rethrown.
                throw;
            }
            // A path mismatch is only logged; the accessed object is still returned.
            if (!accessed.Live.GetOriginalPath().Equals(accessed.LastState.GetOriginalPath()))
            {
                logger.Warn($"Stored path {accessed.Live.GetOriginalPath()} and live path {accessed.LastState.GetOriginalPath()} differs");
            }
            return accessed;
        }
    }

    /// <summary>
    /// Returns null when none of the permitted routes produced an object. Any exception is reported
    /// to the restore context as a failed item, logged and rethrown.
    /// </summary>
    protected async Task<ProtectedObject?> AccessDeletedObjectAsync(GraphObject storedObject, LiveAccessFlags accessFlags, RestoreContext restoreCtx)
    {
        try
        {
            var result = await TryContainedObjectAsync(storedObject, accessFlags, restoreCtx);
            if (result is not null)
            {
                return result;
            }
            // Undelete needs both the UndeleteAllowed flag and a recycle-bin check that the object
            // is soft-deleted.
            var undeleteAllowed = accessFlags.HasFlag(LiveAccessFlags.UndeleteAllowed);
            if (undeleteAllowed)
            {
                undeleteAllowed = await IsSoftDeletedAsync(storedObject);
            }
            if (undeleteAllowed)
            {
                try
                {
                    result = await undeleteService.UndeleteAsync(storedObject, restoreCtx);
                }
                catch (NotImplementedStatusException nie)
                {
                    // If undelete is not implemented for this object, only a warning is logged and
                    // result stays null, so recreation can still be tried; other undelete errors
                    // abort.
                    logger.Warn($"Unable to undelete object: {storedObject}", nie);
                }
                catch (Exception ex)
                {
                    logger.Error($"Unable to undelete object: {storedObject}", ex);
                    throw;
                }
            }
            // Recreation is the last route and is never tried for directory objects.
            if (result is null && accessFlags.HasFlag(LiveAccessFlags.RecreateAllowed) && !storedObject.IsDirectoryObject())
            {
                result = await undeleteService.ReCreateAsync(storedObject, restoreCtx);
                if (result is null)
                {
                    logger.Warn($"Unable to recreate object: {storedObject}");

                }
            }
            return result;
        }
        catch (Exception ex)
        {
            await restoreCtx.ReportFailureAsync(new RestoreReportItem(storedObject, false), ex);
            logger.Warn($"Failed to undelete object: {storedObject}", ex);
            throw;
        }
    }

    protected Task<bool> IsSoftDeletedAsync(GraphObject storedObject)
    {
        return recycleBin.IsSoftDeletedAsync(storedObject.GetOriginalPath());
    }

    /// <summary>
    /// Rebuilds an object that lives inside a parent entity under the accessed parent. It returns
    /// null when the object is not contained, recreation is not allowed or the parent is not an
    /// entity, so the caller goes on to the other routes.
    /// </summary>
    private async Task<ProtectedObject?> TryContainedObjectAsync(GraphObject storedObject, LiveAccessFlags accessFlags, RestoreContext restoreCtx)
    {
        var ci = containedRestorer.GetContainedInfo(storedObject.GetOriginalPath());
        if (ci is not null && accessFlags.HasFlag(LiveAccessFlags.RecreateAllowed))
        {
            try
            {
                if (!ci.IsEntityParent)
                {
                    logger.Info($"The contained object {storedObject} is not bound to an entity. Parent: {ci.ParentPath}");
                    return null;
                }
                // With undeleteLinkedObjects set, the parent may itself be undeleted or recreated;
                // otherwise it is accessed with ExistingObject only.
                var parentAccessFlags = restoreCtx.Options.undeleteLinkedObjects ? LiveAccessFlags.RecreateAllowed | LiveAccessFlags.UndeleteAllowed : LiveAccessFlags.ExistingObject;
                var accessedParent = await objectAccessor.AccessByOriginalPathAsync(ci.ParentPath, restoreCtx, parentAccessFlags);
                return await containedRestorer.CreateAsync(storedObject.GetOriginalPath(), accessedParent.Live, restoreCtx);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to recreate a contained object {storedObject}", ex);
                // Failures propagate, so AccessDeletedObjectAsync reports them and skips undelete
                // and recreate.
                throw;
            }
        }
        return null;
    }
}
