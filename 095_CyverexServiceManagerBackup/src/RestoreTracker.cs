/*
 * Wraps each restore write (update, create, delete, link, unlink, undelete) around the request
 * service. It logs the operation and the property names involved before the call, and logs any
 * failure before rethrowing it, so callers still receive the original exception. TryUpdateAsync is
 * the non-throwing variant: it hands back the service's result object and only logs when that
 * result reports failure. History-item cleanup logs and swallows its own errors, so it never
 * replaces the error that triggered it.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using static Cyverex.ServiceManager.Provider.Contracts.Filter;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using MoreLinq;
using System;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Linq;
using Cyverex.ServiceManager.Common;
using Microsoft.OData.Edm;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class RestoreTracker : IRestoreTracker
{
    /// <summary>
    /// Every message this class writes goes out at Info level with a "Tracker:" prefix, failures
    /// included.
    /// </summary>
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IQueryFactory queryFactory;
    private readonly ILastStateReader lastStateReader;

    public RestoreTracker(IQueryFactory queryFactory, IRequestService requestService, ILastStateReader lastStateReader, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.queryFactory = queryFactory;
        this.lastStateReader = lastStateReader;
    }

    public async Task<UpdateResponse> UpdateAsync(
        string path,
        GraphObject patch,
        RestoreContext context)
    {
        patch.Clone();

        restoreHistoryItem historyItem = null;

        try
        {
            // The names are logged with their count, for example three properties "a b c" produce
            // "updating 3 props: a b c".
            var propNames = patch.GetPropertyNames();
            logger.Info($"Tracker: updating {propNames.Length} props: {string.Join(" ", propNames)}");
            var updatedPatch = await requestService.UpdateAsync(path, patch, true);
            return updatedPatch;
        }
        catch (Exception exception)
        {
            // Cleanup runs before logging and rethrowing; since RemoveHistoryItemAsync catches its
            // own exceptions, the exception rethrown below is still the one from the update.
            await RemoveHistoryItemAsync(historyItem);
            logger.Info("Tracker: update failed. Error: " + exception.Message);
            // A bare throw keeps the original stack trace, unlike throw exception.
            throw;
        }
    }
    
    /// <summary>
    /// Unlike UpdateAsync, a failed update is reported through the returned result rather than by
    /// catching an exception here.
    /// </summary>
    public async Task<RequestExecutionResult<UpdateResponse>> TryUpdateAsync(
        string path,
        GraphObject patch,
        RestoreContext context)
    {
        restoreHistoryItem historyItem = null;

        var propNames = patch.GetPropertyNames();
        logger.Info($"Tracker: updating {propNames.Length} props: {string.Join(" ", propNames)}");
        var response = await requestService.TryUpdateAsync(path, patch, true);
        // The same response object is returned whether it failed or not, so the caller must
        // inspect IsFailed itself.
        if (response.IsFailed)
        {
            await RemoveHistoryItemAsync(historyItem);
            // Failure is read with a null-conditional, so a failed result without a Failure logs
            // the prefix followed by an empty message.
            logger.Info("Tracker: update failed. Error: " + response.Failure?.Message);
        }

        return response;
    }
    
    public async Task<GraphObject> CreateAsync(
        string path,
        GraphObject entity,
        RestoreContext context)
    {
        try
        {
            var propNames = entity.GetPropertyNames();
            // The entity itself is interpolated, so the log shows whatever its ToString produces,
            // followed by its property names.
            logger.Info($"Tracker: creating {entity} Props: {string.Join(" ", propNames)}");
            // The created object comes back from the service and is returned as is.
            var redactedEntity = await requestService.CreateAsync(path, entity);

            return redactedEntity;
        }
        catch (Exception exception)
        {
            logger.Info("Tracker: update failed. Error: " + exception.Message);
            throw;
        }
    }

    public async Task DeleteAsync(string path, RestoreContext context)
    {
        this.queryFactory.CreatePath(path);

        try
        {
            logger.Info("Tracker: deleting " + path);
            await requestService.DeleteAsync(path);
        }
        catch (Exception exception)
        {
            logger.Info("Tracker: deletion failed. Error: " + exception.Message);
            throw;
        }
    }
    
    public async Task LinkAsync(LinkPair linkPair, RestoreContext context)
    {
        
        try
        {
            // Property appears only in the log; the service call below receives just the two
            // paths.
            logger.Info($"Tracker: linking {linkPair.LeftObject} to {linkPair.RightObject}. Property: {linkPair.Property}");
            await requestService.LinkAsync(linkPair.LeftPath, linkPair.RightPath);
        }
        catch (Exception exception)
        {
            logger.Info("Tracker: linking failed. Error: " + exception.Message);
            throw;
        }
    }
    
    public async Task UnLinkAsync(LinkPair linkPair, RestoreContext context)
    {
        
        try
        {
            logger.Info($"Tracker: unlinking {linkPair.LeftObject} to {linkPair.RightObject}. Property: {linkPair.Property}");
            // Mirrors LinkAsync: the same two paths are passed, with the left and right order
            // preserved.
            await requestService.UnlinkAsync(linkPair.LeftPath, linkPair.RightPath);
        }
        catch (Exception exception)
        {
            logger.Info("Tracker: unlinking failed. Error: " + exception.Message);
            throw;
        }
    }

    /// <summary>
    /// The actual undelete is performed by the caller's delegate; this method adds logging around
    /// it and rethrows whatever the delegate throws.
    /// </summary>
    public async Task<GraphObject> UndeleteAsync(
        string path,
        Func<Task<GraphObject>> undeleteAction,
        RestoreContext context)
    {
        try
        {
            logger.Info("Tracker: undeleting " + path);
            // The delegate is invoked exactly once, and its result is returned unchanged.
            var undeletedEntity = await undeleteAction();

            return undeletedEntity;
        }
        catch (Exception exception)
        {
            logger.Info("Tracker: deletion failed. Error: " + exception.Message);
            throw;
        }
    }

    public Task MatchAsync(historyRecord record)
    {
        return Task.CompletedTask;
    }

    private async Task<restoreHistoryItem> AllocateHistoryItemAsync(
        string path,
        GraphObject lastState,
        objectChangeType changeType,
        GraphObject patch,
        RestoreContext context)
    {
        try
        {
            if (lastState is null)
            {
                lastState = await lastStateReader.TryReadByOriginalPathAsync(
                    path,
                    Schema.Contracts.Constants.PropName.Id,
                    Schema.Contracts.Constants.PropName.OriginalId,
                    Schema.Contracts.Constants.PropName.ObjectType,
                    Schema.Contracts.Constants.PropName.ManagedSystemId);
            }

            restoreHistoryItem historyItem = new()
            {
                changeType = changeType,
                jobId = context.ActionContext.JobContext.JobId,
                kind = 1,
                nestedType = lastState?.GetObjectType(),
                originalId = lastState?.GetOriginalId(),
                lastStateId = lastState?.GetId(),
                managedSystemId = lastState?.GetManagedSystemId()
            };

            if (string.IsNullOrEmpty(historyItem.nestedType))
            {
                historyItem.nestedType =
                    patch?.GetObjectType() ?? queryFactory.CreatePath(path)?.EntityType.FullName();
            }

            if (patch is not null)
            {
                historyItem.modifiedProperties = patch?.GetPropertyNames()?.ToArray();
                patch.Properties.ForEach(
                    a => historyItem.Set(HistoryRecordProps.MakeAdded(a.Key), a.Value, true));
            }

            if (changeType is objectChangeType.deleted or objectChangeType.undeleted)
            {
                historyItem.modifiedProperties = new[] {Schema.Contracts.Constants.PropName.DeletedDateTime};
            }

            return await requestService.CreateAsync<restoreHistoryItem>(GraphPath.RestoreHistory, historyItem);
        }
        catch (Exception exception)
        {
            logger.Info("Tracker: history item creation failed. Error: " + exception.Message);
        }

        return null;
    }

    /// <summary>
    /// Best-effort removal: a null item sends no request, and a failed delete is only logged, so
    /// callers can use this inside their own error handling.
    /// </summary>
    private async Task RemoveHistoryItemAsync(restoreHistoryItem historyItem)
    {
        try
        {
            if (historyItem is not null)
            {
                // The item is deleted through its own object path rather than a path built by the
                // caller.
                await requestService.DeleteAsync(historyItem.GetObjectPath());
            }
        }
        catch (Exception exception)
        {
            logger.Info("Tracker: history item deletion failed. Error: " + exception.Message);
        }
    }
}
