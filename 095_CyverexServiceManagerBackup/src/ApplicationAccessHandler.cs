/*
 * Restores Microsoft Graph applications and service principals while keeping each pair linked
 * through appId. IsResponsibleAsync accepts only requests with the Default flag, for these two
 * types, whose original path no longer reads back live. AccessObjectAsync then sends principals
 * and applications to their own paths and any other type to the base handler. A recreated
 * application can come back with a different appId, so the principal path checks the stored
 * application first, and the application path reuses or recreates a principal for the new appId.
 * Live principals are taken from items already restored in the context before the tenant is
 * searched, and backed-up states come from lastStateReader.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

using static Cyverex.ServiceManager.Backup.Extensions.BackupGraphExtension;
using static Cyverex.ServiceManager.Common.Contracts.StringExtension;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;

namespace Cyverex.ServiceManager.Backup;
public class ApplicationAccessHandler : DefaultAccessHandler
{
    /// <summary>
    /// Reads backed-up last states, either by original path or by a filter string such as appId eq
    /// '...'.
    /// </summary>
    private readonly ILastStateReader lastStateReader;

    public ApplicationAccessHandler(IRequestService requestService, ILiveEntityReader liveEntityReader, IEntityAdapter entityAdapter, ILiveObjectAccessor objectAccessor, IContainedRestorer containedRestorer, IUndeleteService undeleteService, ILastStateReader lastStateReader, IRecycleBin recycleBin, ILog logger)
        : base(liveEntityReader, recycleBin, requestService, entityAdapter, containedRestorer, objectAccessor, undeleteService, logger)
    {
        this.lastStateReader = lastStateReader;
    }

    public override async Task<bool> IsResponsibleAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        // Without the Default flag this handler declines the request.
        if (!accessFlags.HasFlag(LiveAccessFlags.Default))
        {
            return false;
        }
        var objType = storedObject.GetObjectType();
        if(!objType.Is("microsoft.graph.servicePrincipal") && !objType.Is("microsoft.graph.application"))
        {
            return false;
        }
        
        // A null from TryGetAsync means nothing live sits at the original path, so only missing
        // apps and principals are claimed.
        return await liveEntityReader.TryGetAsync(storedObject.GetOriginalPath(), true) == null;
    }

    /// <summary>
    /// Dispatches on the stored type; any other type gets the base alive, undelete or recreate
    /// handling.
    /// </summary>
    public override Task<ProtectedObject> AccessObjectAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        var objType = storedObject.GetObjectType();
        if (objType.Is("microsoft.graph.servicePrincipal"))
        {
            return HandlePrincipalAsync(storedObject, restoreCtx, accessFlags);
        }
        if (objType.Is("microsoft.graph.application"))
        {
            return HandleApplicationAsync(storedObject, restoreCtx, accessFlags);
        }
        return base.AccessObjectAsync(storedObject, restoreCtx, accessFlags);
    }

    /// <summary>
    /// A principal depends on its application, so the stored application with the same appId is
    /// accessed first. The principal is rebuilt against the application's current appId only when
    /// that access reports Recreated.
    /// </summary>
    private async Task<ProtectedObject> HandlePrincipalAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        var objType = storedObject.GetObjectType();
        var appId = storedObject.Get<string>("appId", default);
        // With no appId there is no application to link, so the principal gets plain default
        // handling.
        if (appId.IsEmpty())
        {
            logger.Warn($"No appId on principal {storedObject}");
            return await base.AccessObjectAsync(storedObject, restoreCtx, accessFlags);
        }
        var accessedApplication = await AccessPrincipalApplicationAsync(appId, restoreCtx, accessFlags);
        if (accessedApplication is not null && accessedApplication.AccessResult == ObjectAccessResult.Recreated)
        {
            // Falls back to the old appId when the recreated application has no live object or no
            // appId. For example, if the stored appId is A and the recreated app carries B, the
            // principal is looked up under B.
            var newAppId = accessedApplication.Live?.Get<string>("appId", default) ?? appId;
            var liveSP = await GetLivePrincipalAsync(newAppId, storedObject.GetManagedSystemId(), restoreCtx);
            GraphObject? backupSP = null;
            if (liveSP is not null)
            {
                // A live principal for the new appId is reused only if a backed-up state exists at
                // its path; otherwise the stored principal is recreated below.
                backupSP = await lastStateReader.ReadByOriginalPathAsync(liveSP.GetObjectPath());
            }
            if (backupSP is not null)
            {
                logger.Info($"Principal undeleted. Old AppId: {appId} New AppId: {newAppId}");
                // liveSP is non-null here, because backupSP is only read when liveSP was found.
                return new ProtectedObject(entityAdapter.AdaptEntity(liveSP!, true), backupSP, ObjectAccessResult.Recreated);
            }
            // Points the stored principal at the new application before recreating it.
            storedObject.Set("appId", newAppId, false);
            return await undeleteService.ReCreateAsync(storedObject, restoreCtx);
        }
        // If the application was alive or undeleted, or is not in the backup, the principal gets
        // default handling.
        return await base.AccessObjectAsync(storedObject, restoreCtx, accessFlags);
    }

    /// <summary>
    /// Accesses the application through the base handler, then makes sure a principal exists for
    /// its appId.
    /// </summary>
    private async Task<ProtectedObject> HandleApplicationAsync(GraphObject storedObject, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        // Read before access, because the stored appId is the key for finding the old principal in
        // the backup.
        var oldAppId = storedObject.Get<string>("appId", default);
        var accessedApp = await base.AccessObjectAsync(storedObject, restoreCtx, accessFlags);
        if(accessedApp?.AccessResult == ObjectAccessResult.Recreated)
        {
            var newAppId = accessedApp.Live?.Get<string>("appId", default);
            var principal = await GetLivePrincipalAsync(newAppId, storedObject.GetManagedSystemId(), restoreCtx);
            if(principal is not null)
            {
                logger.Info($"Principal for {newAppId} already exists");
            }
            else
            {
                // Errors while recreating the principal are logged and swallowed, so the recreated
                // application is still returned.
                try
                {
                    logger.Info($"Creating principal for {newAppId}");
                    // Matches backed-up principals with the old appId that already carry a
                    // deletion time; single quotes are doubled to keep the filter literal valid.
                    var candidates = await this.lastStateReader.FindAsync("microsoft.graph.servicePrincipal", $"{"appId"} eq '{oldAppId?.Replace("'", "''")}' and {"deletedDateTime"} ne null");
                    // Several matches are only logged; one is picked below.
                    if(candidates.Count() > 1)
                    {
                        logger.Warn($"Found {candidates.Count()} deleted principals for {oldAppId}");
                    }
                    // Takes the newest snapshot and skips candidates without snapshotDateTime; if
                    // none is left, no principal is recreated.
                    var candidate = candidates.Where(a => a.IsNotNullValue("snapshotDateTime")).OrderByDescending(a => a.Get<DateTimeOffset>("snapshotDateTime", default)).FirstOrDefault();
                    if (candidate is not null)
                    {
                        candidate.Set("appId", newAppId, false);
                        var undeleted = await undeleteService.ReCreateAsync(candidate, restoreCtx);
                        logger.Info($"Principal for {newAppId} is createed: {undeleted?.Live}");
                    }
                }
                catch (Exception ex2)
                {
                    logger.Warn($"Failed to re-create principal for {newAppId} Old appid: {oldAppId}", ex2);
                }
            }
        }
        else
        {
            // When the application was not recreated, the principal with the same appId gets
            // default access. Null means it is not in the backup or its access failed.
            var sp = await AccessServicePrincipalAsync(oldAppId, restoreCtx, accessFlags);
            if (sp is not null)
            {
                logger.Info($"ServicePrincipal is restored. AppId {oldAppId}");
            }
        }
        return accessedApp!;
    }

    /// <summary>
    /// Prefers a principal already restored in this context with a matching appId and re-reads it
    /// by path, fetching only id and objectPath. Otherwise it searches the tenant's
    /// servicePrincipals by appId.
    /// </summary>
    private async Task<GraphObject?> GetLivePrincipalAsync(string appId, string? tenantId, RestoreContext context)
    {
        var principal = context.GetRestoredItems(a => a.Type.Is("microsoft.graph.servicePrincipal") && a.Entity?.Get<string>("appId", default).Is(appId) == true).FirstOrDefault();
        if (!string.IsNullOrEmpty(principal?.Path))
        {
            return await requestService.TryGetAsync(principal.Path, new[] { "id", "objectPath" }, null);
        }

        // Search errors are logged and turned into null, so callers treat them as no live
        // principal; errors from the path read above still propagate.
        try
        {
            return await requestService.SearchFirstAsync(
                GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "servicePrincipals"),
                new[] { "id", "objectPath" },
                new[] { new Provider.Contracts.Query.FilterOption($"appId eq '{appId?.Replace("'", "''")}'") }
            );
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to find a live principal for {appId}", ex);
        }
        return null;
    }

    /// <summary>
    /// Finds the first backed-up application with this appId and runs default access on it. It
    /// returns null when none is stored or on any error, which HandlePrincipalAsync treats as not
    /// recreated.
    /// </summary>
    private async Task<ProtectedObject?> AccessPrincipalApplicationAsync(string appId, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        try
        {
            var storedApp = await lastStateReader.FindFirstAsync("microsoft.graph.application", $"appId eq '{appId?.Replace("'", "''")}'");
            if (storedApp is null)
            {
                return null;
            }
            return await base.AccessObjectAsync(storedApp, restoreCtx, accessFlags);
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to access app {appId}", ex);
            return null;
        }
    }

    /// <summary>
    /// Same as AccessPrincipalApplicationAsync but for the principal; errors are logged and give
    /// null, so the application result is unaffected.
    /// </summary>
    private async Task<ProtectedObject?> AccessServicePrincipalAsync(string appId, RestoreContext restoreCtx, LiveAccessFlags accessFlags)
    {
        try
        {
            var storedApp = await lastStateReader.FindFirstAsync("microsoft.graph.servicePrincipal", $"appId eq '{appId?.Replace("'", "''")}'");
            if (storedApp is null)
            {
                return null;
            }
            return await base.AccessObjectAsync(storedApp, restoreCtx, accessFlags);
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to access servicePrincipal by AppId {appId}", ex);
            return null;
        }
    }
}
