/*
 * Stores and looks up creation-history items that tie a last-state object to the original id
 * created for it, all through the RecreateHistory path of the request service. CreateAsync writes
 * an item and treats a conflict as meaning it already exists; the two query methods build filter
 * expressions and return the first match.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup;

public class RecreateHistoryService : IRecreateHistoryService
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    public RecreateHistoryService(IRequestService requestService, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
    }

    public async Task CreateAsync(GraphObject lastState, string createOriginalId)
    {
        try
        {
            // The parse result is not checked; an id that is not a GUID leaves guid at its default
            // value and the item is still created.
            Guid.TryParse(lastState.GetId(), out var guid);
            var createHistory = new creationHistoryItem
            {
                managedSystemId = lastState.GetManagedSystemId(),
                createdOriginalId = createOriginalId,
                lastStateId = guid,
                entityType = lastState.GetObjectType(),
                originalId = lastState.GetOriginalId()
            };
            await this.requestService.CreateAsync(GraphPath.RecreateHistory, createHistory);
        }
        catch (ConflictException)
        {
            // Only a conflict is swallowed and logged; any other exception propagates to the
            // caller.
            this.logger.Warn($"The recreation history item is already exists. Id: {createOriginalId} Last state: {lastState}");
        }
    }

    public async Task<creationHistoryItem> QueryAsync(string objectType, string originalId)
    {
        // Single quotes inside values are doubled to keep the string literals intact, e.g. O'Neil
        // becomes O''Neil.
        var queryOptions = new QueryOption[] { new FilterOption($"{Schema.Contracts.Constants.PropName.OriginalId} eq '{originalId?.Replace("'", "''")}' and {Schema.Contracts.Constants.PropName.EntityType} eq '{objectType?.Replace("'", "''")}'") };
        return await this.requestService.SearchFirstAsync<creationHistoryItem>(GraphPath.RecreateHistory, options: queryOptions);
    }

    public async Task<creationHistoryItem> QueryLastCreatedAsync(string objectType, string lastStateId)
    {
        // An id that is not a GUID returns null without sending a query.
        if (!Guid.TryParse(lastStateId, out var guid))
        {
            return null;
        }
        // The GUID is compared unquoted, while the entity type is a quoted, escaped literal;
        // results are ordered by CreatedDateTime, so SearchFirstAsync returns whichever item that
        // ordering puts first.
        var queryOptions = new QueryOption[]
        {
            new FilterOption($"{Schema.Contracts.Constants.HistoryRecordProps.LastStateId} eq {guid} and {Schema.Contracts.Constants.PropName.EntityType} eq '{objectType?.Replace("'", "''")}'"),
            new OrderOption(Schema.Contracts.Constants.PropName.CreatedDateTime, false)
        };
        return await this.requestService.SearchFirstAsync<creationHistoryItem>(GraphPath.RecreateHistory, options: queryOptions);
    }

}
