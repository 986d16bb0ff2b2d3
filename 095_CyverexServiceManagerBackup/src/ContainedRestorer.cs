/*
 * Restores and removes contained objects, meaning entities reached through a containment link
 * under a parent. GetContainedInfo splits a contained path into the parent path, the link property
 * and the key. CreateAsync rebuilds the object from its last stored state under the live parent.
 * RestoreAsync and DeleteAsync wrap creation and deletion and record the result as a link outcome
 * on the restore context. A conflict during restore is only logged, because another level reports
 * it.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup;

public class ContainedRestorer : IContainedRestorer
{
    private readonly log4net.ILog logger;
    private readonly ISchema schema;
    private readonly IRequestService requestService;
    private readonly IEntityCreator entityCreator;
    private readonly ILastStateReader lastStateReader;
    private readonly IQueryFactory queryFactory;
    private readonly IRestoreTracker tracker;

    public ContainedRestorer(
        ISchema schema,
        IQueryFactory queryFactory,
        IRequestService requestService,
        IEntityCreator entityCreator,
        ILastStateReader lastStateReader,
        IRestoreTracker tracker,
        log4net.ILog logger)
    {
        this.schema = schema;
        this.logger = logger;
        this.requestService = requestService;
        this.queryFactory = queryFactory;
        this.entityCreator = entityCreator;
        this.lastStateReader = lastStateReader;
        this.tracker = tracker;
    }

    /// <summary>
    /// linkOriginalPath is the stored path of the contained object. The link property derived from
    /// it names the link in the success or failure report.
    /// </summary>
    public async Task RestoreAsync(
        string linkOriginalPath,
        GraphObject parenLiveObject,
        RestoreContext restoreCtx)
    {
        var linkInfo = GetContainedInfo(linkOriginalPath);
        var restoreItem = new RestoreReportItem(parenLiveObject);

        try
        {
            logger.Info($"Restoring a contained object. Path: {linkOriginalPath} Parent: {parenLiveObject}");
            // Creation goes through CreateAsync, so the ownership check and the target path choice
            // shown there apply here as well.
            var obj = await CreateAsync(linkOriginalPath, parenLiveObject, restoreCtx);

            await restoreCtx.ReportSucceedLinkAsync(
                linkInfo.LinkProperty,
                restoreItem,
                obj.Live.GetObjectName(),
                true);
        }
        catch (ConflictException ex)
        {
            // Conflict is handled in top-level method. Don't report here.
            logger.Warn($"The contained object already exists. Path: {linkOriginalPath} Parent: {parenLiveObject}", ex);
        }
        catch (Exception ex)
        {
            // Any failure other than a conflict is recorded as a failed link on the parent and is
            // not rethrown, so one contained object cannot stop the restore of its parent.
            await restoreCtx.ReportFailedLinkAsync(
                linkInfo.LinkProperty,
                restoreItem,
                ex,
                null,
                true);

            logger.Info($"Failed to create a contained object : {ex.Message}");
        }
    }

    public async Task<ProtectedObject> CreateAsync(
        string originalPath, GraphObject parenLiveObject, RestoreContext restoreCtx)
    {
        logger.Info($"Creating a contained object. Path: {originalPath}");
        var info = GetContainedInfo(originalPath);

        var lastState = await lastStateReader.ReadByOriginalPathAsync(originalPath);
        logger.Info($"Contained object last state: {lastState}");

        // The object counts as owned when the parent's live structured type declares a navigation
        // property with the link's name.
        var isOwnedEntity = schema.GetNavigationProperty(
            schema.GetStructuredType(parenLiveObject.GetObjectType()),
            info.LinkProperty) != null;

        if (!isOwnedEntity)
        {
            logger.Warn($"Restoring shared contained entity. {info.ParentPath} <> {parenLiveObject.GetOriginalPath()}");
        }

        // An owned object is created under the live parent's original path. Otherwise the parent
        // path parsed from the contained path is used, which can point to a different parent.
        var parentPath = isOwnedEntity
            ? parenLiveObject.GetOriginalPath()
            : info.ParentPath;

        var paramPath = GraphPath.Build(parentPath, info.LinkProperty);

        // The creation target is the collection path, parent plus link property, so the key is
        // left for the creator to supply from the stored state.
        return await entityCreator.CreateAsync(lastState, restoreCtx, paramPath);
    }

    public async Task DeleteAsync(
        string childPath, GraphObject parenLiveObject, RestoreContext restoreCtx)
    {
        var restoreItem = new RestoreReportItem(parenLiveObject);
        var info = GetContainedInfo(childPath);

        try
        {
            logger.Info($"Removing a contained object: {childPath} Parent: {parenLiveObject}");
            // A key in the parsed path means the link holds a collection, so the removal path ends
            // in link/key. Without a key it ends at the link itself.
            var removePath = info.Id != null
                ? GraphPath.Build(
                    parenLiveObject.GetOriginalPath(),
                    info.LinkProperty,
                    info.Id)
                : GraphPath.Build(
                    parenLiveObject.GetOriginalPath(),
                    info.LinkProperty);

            logger.Info($"Contained object target path: {removePath}");

            // Deletion goes through the restore tracker instead of a direct request.
            await tracker.DeleteAsync(removePath, restoreCtx);

            await restoreCtx.ReportSucceedLinkAsync(
                info.LinkProperty,
                restoreItem);
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to delete an object: {childPath}", ex);

            // A failed delete is logged and reported but not rethrown, so the caller continues.
            await restoreCtx.ReportFailedLinkAsync(
                info.LinkProperty,
                restoreItem,
                ex,
                null,
                false);
        }
    }

    /// <summary>
    /// Returns null for a path that the query factory does not mark as contained, and callers that
    /// use the result directly rely on receiving contained paths.
    /// </summary>
    public ContainedObject GetContainedInfo(string objectPath)
    {
        var path = queryFactory.CreatePath(objectPath);
        if (!path.IsContainted)
        {
            return null;
        }

        // Removing one segment gives the path ending in the link, whose last segment names the
        // link property. Removing one more gives the parent entity's path.
        var parentPath = path.RemoveLastSegment();
        var parentEntityPath = parentPath.RemoveLastSegment();

        return new ContainedObject
        {
            ObjectType = path.EntityType.FullTypeName(),
            Id = path.LastKey,
            LinkProperty = parentPath.LastSegment.Identifier,
            IsEntityParent = parentEntityPath.IsInstance,
            ParentPath = parentEntityPath.ToString(true),
            IsMultiTarget = true,
        };
    }
}
