using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Configuration.Contracts.Providers;

/// <summary>
/// Represents a caching service capable of responding to Requests queries asynchronously.
/// </summary>
public interface IManagementSystems
{
    //
    // Query interface
    //

    /// <summary>
    /// Gets the managed system object data by systemId.
    /// </summary>
    /// <param name="systemId"></param>
    /// <returns></returns>
    Task<GraphObject> GetSystemByIdAsync(string systemId);

    /// <summary>
    /// Unlike GetSystemByIdAsync, the Try form's name implies a missing system yields null rather
    /// than an error.
    /// </summary>
    Task<GraphObject> TryGetSystemAsync(string systemId);

    /// <summary>
    /// Looks up a system in the context of the system the request came from.
    /// </summary>
    Task<GraphObject> TryGetSourceSystemAsync(string systemId, string originatingSystemId);

    /// <summary>
    /// Gets the managed system object data by path.
    /// </summary>
    /// <param name="objectPath"></param>
    /// <returns></returns>
    Task<GraphObject> GetSystemByPathAsync(string objectPath);

    /// <summary>
    /// Gets the managed system object data by path to an entity without a system ID in
    /// the path.
    /// </summary>
    /// <param name="objectPath"></param>
    /// <returns></returns>
    Task<GraphObject> TryGetSystemByEntityPathAsync(string objectPath);

    /// <summary>
    /// Gets the managed system object data by path to an entity without a system ID in
    /// the path.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    Task<GraphObject> TryGetSystemByEntityPathAsync(IRequestPath path);

    /// <summary>
    /// Resolves the system ID from a system-qualified object path.
    /// </summary>
    Task<string> GetSystemIdAsync(string objectPath);

    /// <summary>
    /// Gets the path of the system that owns the entity at the given path.
    /// </summary>
    Task<string> GetSystemPathByEntityAsync(string objectPath);

    //
    // Update event
    //

    /// <summary>
    /// Event triggered when the caching service updates management system data.
    /// </summary>
    event EventHandler<ManagedSystemUpdateArgs> UpdateManagementSystem;

    /// <summary>
    /// Event triggered when the caching service deletes management system data.
    /// </summary>
    event EventHandler<ManagedSystemUpdateArgs> DeleteManagementSystem;

    /// <summary>
    /// Queues management system data for update by the event queue.
    /// </summary>
    /// <param name="updateArgs">Object containing data identifying which IDs were updated.</param>
    /// <returns>Awaitable task.</returns>
    Task OnUpdateManagementSystem(ManagedSystemUpdateArgs updateArgs);

    /// <summary>
    /// Queues management system data for deletion or marking deleted by the event queue.
    /// </summary>
    /// <param name="updateArgs">Object containing data identifying which IDs were deleted.</param>
    /// <returns>Awaitable task.</returns>
    Task OnDeleteManagementSystem(ManagedSystemUpdateArgs updateArgs);
}
