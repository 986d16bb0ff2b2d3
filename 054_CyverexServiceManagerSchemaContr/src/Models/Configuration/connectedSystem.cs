using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Base class for agent connected systems.
/// </summary>
public class connectedSystem : directoryObject
{
    /// <summary>
    /// State.
    /// </summary>
    public severity state { get => GetMember<severity>("state"); set => SetMember(value, "state"); }

    /// <summary>
    /// Errors.
    /// </summary>
    [Computed, HideColumn]
    public executionError[] errors { get => GetMember<executionError[]>("errors"); set => SetMember(value, "errors"); }
}
