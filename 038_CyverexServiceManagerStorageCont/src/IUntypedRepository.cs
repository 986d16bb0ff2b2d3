using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Dynamic entity storage repository contract.
/// </summary>
public interface IUntypedRepository
{
    /// <summary>
    /// Gets an entity from database.
    /// </summary>
    /// <param name="request">The get request.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task GetAsync(GetObjectRequest request);

    /// <summary>
    /// Searches entities in database.
    /// </summary>
    /// <param name="request">The search request.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task SearchAsync(SearchRequest request);

    /// <summary>
    /// Persists a new entity to database.
    /// </summary>
    /// <param name="request">The entity create request.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task CreateAsync(CreateRequest request);

    /// <summary>
    /// Updates an entity in database.
    /// </summary>
    /// <param name="request">The entity modify request.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task ModifyAsync(ModifyRequest request);

    /// <summary>
    /// Deletes an entity from database.
    /// </summary>
    /// <param name="request">The entity delete request.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task DeleteAsync(DeleteRequest request);

    /// <summary>
    /// Executes a batch of requests.
    /// </summary>
    /// <param name="request">The batch request.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task BatchAsync(BatchRequest request);

    /// <summary>
    /// Counts entities in database.
    /// </summary>
    /// <param name="request">The count request.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task CountAsync(CountRequest request);

    /// <summary>
    /// Gets an entity stream.
    /// </summary>
    /// <param name="request">The entity stream request.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task GetStreamAsync(GetEntityStreamRequest request);

    /// <summary>
    /// Updates the entity in database when the pre-condition is met.
    /// </summary>
    /// <param name="requestPath">The request path.</param>
    /// <param name="update">The entity update.</param>
    /// <param name="partialUpdate">The partial-update indicator.</param>
    /// <param name="preCondition">The update pre-condition.</param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the request completion.</returns>
    Task UpdateWithPreConditionAsync(IRequestPath requestPath,
        GraphObject update,
        bool partialUpdate,
        string? preCondition);
}
