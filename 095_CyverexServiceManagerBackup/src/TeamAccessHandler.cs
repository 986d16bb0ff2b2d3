/*
 * Restores Microsoft Graph teams, whose live state depends on an underlying group that is reached
 * by the same key. The handler claims stored objects of type microsoft.graph.team. It reads the
 * live team, then accesses the group without allowing it to be recreated. If the team is missing,
 * it waits for the team to appear, for example after the group has been undeleted. The result is
 * Alive when the team already existed, or Undeleted when it appeared during the wait.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Backup;

public class TeamAccessHandler : IAccessHandler
{
    private readonly log4net.ILog logger;
    private readonly IEntityAdapter entityAdapter;
    private readonly ILiveObjectAccessor objectAccessor;
    private readonly ILiveEntityReader liveEntityReader;
    private readonly IQueryFactory queryFactory;
    private readonly RestoreSettings restoreSettings;
    private readonly IAwaiter awaiter;

    public TeamAccessHandler(
        ILiveEntityReader liveEntityReader,
        IEntityAdapter entityAdapter,
        ILiveObjectAccessor objectAccessor,
        IQueryFactory queryFactory,
        IOptions<RestoreSettings> settings,
        IAwaiter awaiter,
        log4net.ILog logger
    )
    {
        this.logger = logger;
        this.entityAdapter = entityAdapter;
        this.liveEntityReader = liveEntityReader;
        this.objectAccessor = objectAccessor;
        this.queryFactory = queryFactory;
        this.awaiter = awaiter;
        // When no options or no option value are supplied, default settings are used, and these
        // also supply the post-create wait timeout.
        restoreSettings = settings?.Value ?? new RestoreSettings();
    }

    public Task<bool> IsResponsibleAsync(GraphObject storedObject,
        RestoreContext restoreCtx,
        LiveAccessFlags accessFlags)
    {
        // The type name is compared case-insensitively.
        return Task.FromResult(
            StringComparer.OrdinalIgnoreCase.Equals(
                storedObject.GetObjectType(),
                "microsoft.graph.team"));
    }

    public async Task<ProtectedObject> AccessObjectAsync(
        GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        var teamPath = queryFactory.CreatePath(storedObject.GetOriginalPath());
        // TryGetAsync is used so that a missing team yields null here instead of an exception, and
        // that null drives the branches below.
        var liveTeam = entityAdapter.AdaptEntity(await liveEntityReader.TryGetAsync(teamPath));

        ProtectedObject group = null;

        try
        {
            logger.Info($"Accessing team group: {storedObject}");
            // Clearing RecreateAllowed means the group can be found or undeleted but is never
            // created anew as part of restoring a team.
            accessFlags &= ~LiveAccessFlags.RecreateAllowed;
            group = await objectAccessor.AccessByOriginalIdAsync(
                "microsoft.graph.group",
                teamPath.LastKey,
                restoreCtx.CreateChild(),
                accessFlags);
        }
        catch (Exception ex)
        {
            logger.Warn($"Unable to access a team group: {storedObject}", ex);

            // The group error is swallowed only when the team is already live. When both are
            // missing, the original exception propagates.
            if (liveTeam is null)
            {
                // Both group and team is missing.
                throw;
            }
        }

        if (liveTeam is not null)
        {
            logger.Info($"Team is alive: {storedObject}");

            // An existing team whose group had to be undeleted is still reported as undeleted, but
            // the result is Alive.
            if (group is { AccessResult: ObjectAccessResult.Undeleted })
            {
                await restoreCtx.ReportUndedeletedAsync(
                    new RestoreReportItem(liveTeam));
            }

            return new ProtectedObject(liveTeam, storedObject, ObjectAccessResult.Alive);
        }

        logger.Warn($"Team {storedObject.GetObjectName()} is not available yet.");

        // Try to get new Live object by path
        liveTeam = entityAdapter.AdaptEntity(
            await awaiter.WaitForObjectThrowAsync(
                teamPath.ToString(true),
                restoreSettings.PostCreateWaitTimeout,
                cancellationToken: restoreCtx.ActionContext.CancellationToken));

        await restoreCtx.ReportUndedeletedAsync(new RestoreReportItem(liveTeam));
        return new ProtectedObject(liveTeam, storedObject, ObjectAccessResult.Undeleted);
    }
}
